/*
 * Runs the account work items against a store started per test and checks both the shared
 * ApiPoolData session and what DBService persisted. Each test resets state with
 * TestEnv.FreshAsync, sets balances on the store, dispatches a work item through the Common helper
 * and then asserts on the WorkEventArgs. ClearSession between steps drops the in-memory session,
 * so a later login, auto-login or offline login has to rebuild it from the stored rows or from the
 * store. Order matters within each test: device login and auto-login rely on the certificate a
 * prior ClientLogin stored, and offline login relies on rows written while the store was up.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using Xunit;

namespace Com.ZalnoVel.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Lets each test await the WorkEventArgs of a work item dispatched through
        /// ThreadPoolUtils.Common instead of wiring its completion event by hand.
        /// </summary>
        private static Task<WorkEventArgs> Common(Work work) => TestEnv.Run(work, w => ThreadPoolUtils.Common(w));

        // Account login: certificate, user info and balance, auto-login and last user stored; a second login keeps the identity.
        [Fact]
        public async Task ClientLoginStoresCertificateUserAndAutoLogin()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                // The balance is set on the store before login, so the 42 checked in the session
                // and on the user row can be traced back to this value.
                store.SetBalance("reader", 42);
                Assert.Equal(WorkStatus.SUCCESS, (await Common(new ClientLogin("reader", "secret123"))).Status);
                Assert.Equal("10001", ApiPoolData.Instance.UserID);
                Assert.Equal(42, ApiPoolData.Instance.Balance);
                User user = DBService.CurrentUser();
                // Certificate and password are stored as base64; decoding both checks they are
                // well-formed and non-empty, and the password also decodes as UTF-8 text.
                Assert.NotEmpty(Convert.FromBase64String(user.PfxBase64));
                Assert.NotEmpty(Encoding.UTF8.GetString(Convert.FromBase64String(user.PfxPasswd)));
                Assert.Equal("SD0000010001", user.Sdid);
                Assert.StartsWith("W8Metro-", user.SN);
                Assert.Equal((1, 42), (user.Level, user.Balance));
                Assert.True(DBService.GetAutoLoginStatus());
                Assert.Equal("10001", DBService.GetLastLoginUser().UserId);

                // Changing the balance and clearing the session before the second login separates
                // what is kept from what is refreshed: Id, SN and certificate must match the first
                // login, while the balance must become 5.
                store.SetBalance("reader", 5);
                TestEnv.ClearSession();
                Assert.Equal(WorkStatus.SUCCESS, (await Common(new ClientLogin("reader", "secret123"))).Status);
                User again = DBService.CurrentUser();
                Assert.Equal((user.Id, user.SN, user.PfxBase64), (again.Id, again.SN, again.PfxBase64));
                Assert.Equal(5, again.Balance);
            }
        }

        // Device login after the account login, then automatic login on a relaunch with the stored certificate.
        [Fact]
        public async Task DeviceLoginAndAutoLogin()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                store.SetBalance("reader", 9);
                await Common(new ClientLogin("reader", "secret123"));
                Assert.Equal(WorkStatus.SUCCESS, (await Common(new DeviceLogin())).Status);
                Assert.Equal(UserStatus.READY, ApiPoolData.Instance.UserStatus);
                Assert.Equal("SD0000010001", ApiPoolData.Instance.SDID);
                Assert.Equal(DBService.CurrentUser().SN, ApiPoolData.Instance.SN);

                TestEnv.ClearSession();
                // RunContinuationsAsynchronously keeps the test's continuation off the thread that
                // raises AutoLoginEnd; completion here is read from that callback, so the work
                // item is started directly and not through the Common helper.
                var ended = new TaskCompletionSource<WorkEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                ThreadPoolUtils.Common(new AutoLogin { AutoLoginEnd = (s, e) => ended.TrySetResult(e) });
                // WaitAsync turns a callback that never fires into a timeout failure after 30
                // seconds instead of a hung test.
                Assert.Equal(WorkStatus.SUCCESS, (await ended.Task.WaitAsync(TimeSpan.FromSeconds(30))).Status);
                Assert.True(ApiPoolData.Instance.IsGetSystemTokenSuccess);
                Assert.Equal(UserStatus.READY, ApiPoolData.Instance.UserStatus);
                // The balance of 9 set before the first login is expected back after the
                // auto-login.
                Assert.Equal(("10001", "SD0000010001", 9), (ApiPoolData.Instance.UserID, ApiPoolData.Instance.SDID, ApiPoolData.Instance.Balance));
            }
        }

        // Offline login after an online one: the last user's session and books, status OFFLINE, with no store.
        [Fact]
        public async Task OffLineLoginRestoresLastUser()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                store.SetBalance("reader", 7);
                await Common(new ClientLogin("reader", "secret123"));
                DBService.UpdateUserBook("10001", new Book { RpID = 1, BookId = 1001, Name = "青石镇的春天" });
            }
            // This runs after the store's using block has closed, so the session checked below
            // comes only from what was saved locally: the last user's ids, balance 7 and the one
            // book linked to user 10001.
            TestEnv.ClearSession();
            var args = await Common(new OffLineLogin());
            Assert.Equal(WorkStatus.SUCCESS, args.Status);
            Assert.Equal(UserStatus.OFFLINE, ApiPoolData.Instance.UserStatus);
            Assert.Equal(("10001", "SD0000010001", 7), (ApiPoolData.Instance.UserID, ApiPoolData.Instance.SDID, ApiPoolData.Instance.Balance));
            Assert.Equal(DBService.GetUserByUserID("10001").SN, ApiPoolData.Instance.LocalSN);
            // The result is expected to be a collection holding exactly that one UserBook, with
            // its RpID and BookId.
            UserBook book = Assert.Single(Assert.IsAssignableFrom<ICollection<UserBook>>(args.Result));
            Assert.Equal((1, 1001), (book.RpID, book.BookId));
        }

        // Feedback: "success" once the store takes it, no result when it refuses it.
        [Fact]
        public async Task FeedBack()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                Assert.Equal("success", (await Common(new FeedBackWork("排版很舒服"))).Result);
                // An empty feedback message is expected to yield a null Result, while the
                // non-empty one above yields "success".
                Assert.Null((await Common(new FeedBackWork(""))).Result);
            }
        }

        // A wrong password fails and stores no user, no last login and no auto-login.
        [Fact]
        public async Task WrongPasswordStoresNothing()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                // The password differs from the one the other tests use; the checks that follow
                // expect the failed attempt to leave no session user, no user row, no last login
                // and auto-login off.
                Assert.Equal(WorkStatus.FAILURE, (await Common(new ClientLogin("reader", "secret456"))).Status);
                Assert.Null(ApiPoolData.Instance.UserID);
                Assert.Null(DBService.GetUserByUserID("10001"));
                Assert.Null(DBService.GetLastLoginUser());
                Assert.False(DBService.GetAutoLoginStatus());
            }
        }

        // Device login fails with a corrupted stored certificate and with one the store did not issue.
        [Fact]
        public async Task DeviceLoginFailsWithCorruptOrForeignCertificate()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                await Common(new ClientLogin("reader", "secret123"));
                User user = DBService.CurrentUser();
                string pfx = user.PfxBase64;
                // A 64-byte array replaces the stored certificate so device login fails and the
                // status stays DEFAULT; the original is written back before the second store
                // starts.
                user.PfxBase64 = Convert.ToBase64String(new byte[64]);
                DBService.UpdateCurrentUser(user);
                Assert.Equal(WorkStatus.FAILURE, (await Common(new DeviceLogin())).Status);
                Assert.Equal(UserStatus.DEFAULT, ApiPoolData.Instance.UserStatus);
                user.PfxBase64 = pfx;
                DBService.UpdateCurrentUser(user);
            }
            using (var other = TestEnv.StartStore())
            {
                // The certificate is intact again, but a new StartStore call gives a store that
                // did not issue it, so device login is still expected to fail.
                Assert.Equal(WorkStatus.FAILURE, (await Common(new DeviceLogin())).Status);
                Assert.Equal(UserStatus.DEFAULT, ApiPoolData.Instance.UserStatus);
            }
        }
    }
}
