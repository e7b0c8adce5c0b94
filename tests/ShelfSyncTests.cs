/*
 * Tests shelf synchronisation with the store: syncing books and covers, collating locally deleted
 * books, merging the default user's books into a signed-in account, adding and deleting books
 * online and offline, whole-book chapter downloads with progress, and suspension that is retried.
 * Work items either run through TestEnv.Run on the named ThreadPoolUtils queue or are queued
 * directly and observed through events. SyncShelf waits on BookShelfService's end event, and
 * ServerShelf reads the store's shelf straight from ApiPool as "rpId_bookId" keys. Until polls
 * because several effects reach the store or the UI after the awaited work has reported. Some
 * tests switch process-wide state such as ServerUrl, the network flag and UserStatus between
 * steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.DataModel;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Xunit;

namespace Com.ZalnoVel.Tests
{
    public class ShelfSyncTests
    {
        /// <summary>
        /// User id of the default user: stored as the current user and used as the owner of that
        /// user's local books.
        /// </summary>
        private const string Default = "__Zalnovel_Default__";
        /// <summary>
        /// Loopback port 1 is used as a server or cover address, so requests to it fail; the tests
        /// assert that failure.
        /// </summary>
        private const string Unreachable = "http://127.0.0.1:1";

        /// <summary>
        /// Runs a work item on the Common queue and returns its event arguments.
        /// </summary>
        private static Task<WorkEventArgs> Common(Work work) => TestEnv.Run(work, w => ThreadPoolUtils.Common(w));


        /// <summary>
        /// The handler is attached before RaiseSyncShelf so a quickly raised end event is not
        /// missed. It is removed in finally because BookShelfService.Instance is shared by every
        /// test. A true return means the sync was accepted, and WaitAsync throws TimeoutException
        /// after 30 seconds.
        /// </summary>
        private static async Task SyncShelf(bool needSyncChapterInfo = false)
        {
            var synced = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler onSynced = (s, e) => synced.TrySetResult(true);
            BookShelfService shelf = BookShelfService.Instance;
            shelf.SetUserId(ApiPoolData.Instance.UserID);
            shelf.OnBookInfoSyncEnded += onSynced;
            try
            {
                Assert.True(shelf.RaiseSyncShelf(needSyncChapterInfo));
                await synced.Task.WaitAsync(TimeSpan.FromSeconds(30));
            }
            finally
            {
                shelf.OnBookInfoSyncEnded -= onSynced;
            }
        }

        /// <summary>
        /// Bypasses the local database and asks the store directly. Each entry under data.entry
        /// becomes a key such as "1_1001".
        /// </summary>
        private static async Task<List<string>> ServerShelf()
        {
            HttpRes res = await ApiPool.Instance.ShelfGetBookList(uint.MaxValue, false);
            Assert.True(res.IsOk);
            return res.ToArray<Book>("data.entry").Select(b => b.RpID + "_" + b.BookId).ToList();
        }

        /// <summary>
        /// Checks up to 100 times, 100 ms apart (about 10 seconds), and stops early once done() is
        /// true. The final assertion evaluates done() once more, so a condition never met fails the
        /// test.
        /// </summary>
        private static async Task Until(Func<Task<bool>> done)
        {
            for (int i = 0; i < 100 && !await done(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(await done());
        }

        /// <summary>
        /// Queues an empty action on the main view's dispatcher. Awaiting it waits until work
        /// queued earlier at Normal priority has run.
        /// </summary>
        private static Task UIFlushed() => CoreApplication.MainView.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => { });

        // Shelf sync: the store's shelf is stored and shown, the cover downloaded and set; CollateShelf then deletes a
        // locally deleted book on the store, and ReloadDB drops it from the shelf.
        [Fact]
        public async Task SyncShelfWithCoversThenCollate()
        {
            string dir = await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                await TestEnv.SignIn();
                await SyncShelf();
                BookShelfService shelf = BookShelfService.Instance;
                BookData book = Assert.Single(shelf.UserBooks);
                Assert.Equal((1, 1001, "青石镇的春天"), (book.RpID, book.BookId, book.BookName));
                // The cover is fetched after the sync ends, so its arrival is polled. The local
                // path is stored relative to the covers folder.
                await Until(() => Task.FromResult(book.Cover != null));
                Assert.Equal("1_1001.jpg", book.CoverLocalPath);
                Assert.True(File.Exists(Path.Combine(dir, "covers", "1_1001.jpg")));
                Assert.Equal("1_1001.jpg", DBService.FetchBookByBizPK(1, 1001).CoverImageLocalURL);

                UserBook ub = DBService.UserUBook("10001", 1, 1001);
                ub.IsDeleted = true;
                DBUtils.Update(ub);
                // CollateShelf is queued without being awaited. The store shelf is polled until
                // the flagged book is gone, and by then the local UserBook row is removed too.
                ThreadPoolUtils.CollateShelf(new CollateShelf("10001", "SD0000010001"));
                await Until(async () => (await ServerShelf()).Count == 0);
                Assert.Null(DBService.UserUBook("10001", 1, 1001));
                // The shelf keeps its in-memory list until it is reloaded from the database.
                await shelf.ReloadDB(true);
                Assert.Empty(shelf.UserBooks);
            }
        }

        // A sync with chapter info ends when its books leave StateManager, so the next sync brings the store's new book.
        [Fact]
        public async Task SyncAfterChapterInfoSyncReachesStore()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                await TestEnv.SignIn();
                await SyncShelf(true);
                // Both conditions are needed: the three chapters are stored, and the book has left
                // StateManager, which GetChapterCountInfo returning false shows.
                await Until(() => Task.FromResult(DBService.BookChapters(1, 1001).Count == 3
                    && !StateManager.Instance.GetChapterCountInfo(1, 1001, out _, out _, out _)));
                // The book is added on the store only, so it can reach the local shelf only
                // through the next sync.
                Assert.True((await ApiPool.Instance.ShelfAdd("SD0000010001", 1, 1002)).IsOk);
                await SyncShelf();
                Assert.Contains(BookShelfService.Instance.UserBooks, b => b.BookId == 1002);
            }
        }

        // Add to shelf, then merge: with the store unreachable the merge fails and the default user keeps his books; once
        // it is back they go to the signed-in user's store shelf and leave the default user, who keeps the reserved book.
        [Fact]
        public async Task AddShelfAndMergeDefaultUsersBooks()
        {
            await TestEnv.FreshAsync();
            // The default user becomes the current user before DefaultUserLogin runs, and book
            // 1002 is put on that user's local shelf.
            DBService.UpdateCurrentUser(new User { UserId = Default, IsFirstLogin = true });
            await Common(new DefaultUserLogin());
            DBService.UpdateUserBook(Default, new Book { RpID = 1, BookId = 1002, Name = "星河远航记" });
            using (var store = TestEnv.StartStore())
            {
                await TestEnv.SignIn("reader2", "secret456");
                var added = await TestEnv.Run(new AddShelf("SD0000010002", 1, 1001), w => ThreadPoolUtils.ShelfWork(w));
                Assert.True(((ShelfResult)added.Result).Succeed);
                Assert.Equal(new[] { "1_1001" }, await ServerShelf());

                // The URL is put back right after the failed merge so the steps that follow reach
                // the store.
                string url = ApiPool.Instance.ServerUrl;
                ApiPool.Instance.ServerUrl = Unreachable;
                var merge = await Common(new MergeShelf("SD0000010002"));
                ApiPool.Instance.ServerUrl = url;
                // A failed merge leaves the default user's book in place.
                Assert.Equal(1002, Assert.Single(DBService.UserBooks(Default, false)).BookId);
                Assert.Equal(WorkStatus.FAILURE, merge.Status);

                Assert.Equal(WorkStatus.SUCCESS, (await Common(new MergeShelf("SD0000010002"))).Status);
                await Until(async () => (await ServerShelf()).Contains("1_1002"));
                Assert.Empty(DBService.UserBooks(Default, false));
                // The call with false is empty, yet the call without it still returns one entry
                // with RpID 9 and BookId 1. So the false argument leaves that entry out.
                Assert.Equal((9, 1), DBService.UserBooks(Default).Select(b => (b.RpID, b.BookId)).Single());
            }
        }

        // With the store unreachable, a shelf sync ends (the next one is accepted) and keeps the books; a cover that
        // cannot be downloaded is neither recorded nor reported.
        [Fact]
        public async Task StoreUnreachableEndsSyncAndRecordsNoCover()
        {
            await TestEnv.FreshAsync();
            DBService.UpdateCurrentUser(new User { UserId = Default, IsFirstLogin = true });
            await Common(new DefaultUserLogin());
            DBService.UpdateUserBook(Default, new Book { RpID = 1, BookId = 1002, Name = "星河远航记" });
            // No store is started here, and every request goes to the unreachable address.
            ApiPool.Instance.ServerUrl = Unreachable;
            await SyncShelf();
            // RaiseSyncShelf is asserted true on this second call, which shows the first sync
            // ended rather than staying busy.
            await SyncShelf();
            Assert.Contains(BookShelfService.Instance.UserBooks, b => b.BookId == 1002);

            // A failed cover download returns FAILURE with a null result and records no local
            // cover path.
            var book = new Book { RpID = 1, BookId = 1002, CoverImageURL = Unreachable + "/covers/1_1002.png" };
            var cover = await TestEnv.Run(new DownloadCover(book), w => ThreadPoolUtils.Cover(w));
            Assert.Equal(WorkStatus.FAILURE, cover.Status);
            Assert.Null(cover.Result);
            Assert.True(string.IsNullOrEmpty(DBService.FetchBookByBizPK(1, 1002).CoverImageLocalURL));
        }

        // A book already on the local shelf is refused with its text, without asking the store.
        [Fact]
        public async Task AddShelfRefusesBookAlreadyOnShelf()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                await TestEnv.SignIn("reader2", "secret456");
                // The book is on the local shelf of user 10002 only. An empty store shelf
                // afterwards shows the refusal was decided locally.
                DBService.UpdateUserBook("10002", new Book { RpID = 1, BookId = 1002, Name = "星河远航记" });
                var args = await TestEnv.Run(new AddShelf("SD0000010002", 1, 1002), w => ThreadPoolUtils.ShelfWork(w));
                var result = (ShelfResult)args.Result;
                Assert.False(result.Succeed);
                Assert.Equal("书架上已有这本书", result.FailedInfo);
                Assert.Empty(await ServerShelf());
            }
        }

        // Delete: offline only flags the book, and the next sync deletes it on the store; signed out it is removed
        // locally only; online it leaves the store too.
        [Fact]
        public async Task DeleteBookOfflineAndOnline()
        {
            await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                await TestEnv.SignIn();
                var book = new Book { RpID = 1, BookId = 1001, Name = "青石镇的春天" };
                DBService.UpdateUserBook("10001", book);
                // Builds a new DeleteBook for each call, so one instance is never run twice.
                Task<WorkEventArgs> Delete() => TestEnv.Run(new DeleteBook("10001", "SD0000010001", 1, 1001), w => ThreadPoolUtils.DeleteBook(w));

                // The flag is reset in finally so a failed assertion cannot leave the network
                // marked down for later tests.
                GlobleData.isNetworkOK = false;
                try
                {
                    Assert.Equal(WorkStatus.FAILURE, (await Delete()).Status);
                }
                finally
                {
                    GlobleData.isNetworkOK = true;
                }
                // Offline, the row is only flagged and the store keeps the book until the next
                // shelf sync deletes it there.
                Assert.True(DBService.UserUBook("10001", 1, 1001).IsDeleted);
                Assert.Equal(new[] { "1_1001" }, await ServerShelf());
                await SyncShelf();
                await Until(async () => (await ServerShelf()).Count == 0);
                // The book is put back on both the store and the local shelf before the signed-out
                // case.
                Assert.True((await ApiPool.Instance.ShelfAdd("SD0000010001", 1, 1001)).IsOk);
                DBService.UpdateUserBook("10001", book);

                // Signed out, the status is FAILURE, yet the local row is removed while the store
                // copy stays.
                ApiPoolData.Instance.UserStatus = UserStatus.OFFLINE;
                Assert.Equal(WorkStatus.FAILURE, (await Delete()).Status);
                Assert.Null(DBService.UserUBook("10001", 1, 1001));
                Assert.Equal(new[] { "1_1001" }, await ServerShelf());

                // Signed in and online, deletion succeeds and removes the book from both places.
                ApiPoolData.Instance.UserStatus = UserStatus.Logged;
                DBService.UpdateUserBook("10001", book);
                Assert.Equal(WorkStatus.SUCCESS, (await Delete()).Status);
                Assert.Null(DBService.UserUBook("10001", 1, 1001));
                Assert.Empty(await ServerShelf());
            }
        }

        // Book sync: chapter info, then every chapter downloaded with the shelf's progress and the end toast.
        [Fact]
        public async Task SyncBookDownloadsWithProgressAndToast()
        {
            string dir = await TestEnv.FreshAsync();
            using (var store = TestEnv.StartStore())
            {
                await TestEnv.SignIn();
                await SyncShelf();
                // Chapter info must be synced first; after that, all three chapters of book 1001
                // need downloading.
                var info = await TestEnv.Run(new SyncBookChapterInfo(1, 1001, "10001"), w => ThreadPoolUtils.SyncBook(w));
                Assert.Equal(WorkStatus.SUCCESS, info.Status);
                Assert.Equal(3, DBService.GetChaptersNeedDownload("SD0000010001", 1, 1001).Count);

                BookData book = BookShelfService.Instance.UserBookDict["1_1001"];
                var progress = new List<(int, int)>();
                // Records LocalChapterCount and DownloadPercent each time a chapter download ends.
                // The last entry, after three chapters, is expected to be (3, 100).
                WorkEventHandler onChapter = (s, e) => progress.Add((book.LocalChapterCount, book.DownloadPercent));
                var ended = new TaskCompletionSource<WorkEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                WorkEventHandler onEnded = (s, e) => ended.TrySetResult(e);
                // The end notice is read from console output, so Console.Out is redirected and
                // restored in finally along with the event handlers.
                TextWriter console = Console.Out;
                var output = new StringWriter();
                StateManager.Instance.ChapterDownloadEnded += onChapter;
                StateManager.Instance.BookSyncEnded += onEnded;
                Console.SetOut(output);
                try
                {
                    ThreadPoolUtils.SyncBook(new SyncBook(1, 1001, "10001") { NeedDownloadChapter = true });
                    await ended.Task.WaitAsync(TimeSpan.FromSeconds(60));
                    // Lets any UI work posted during the sync run before the results are checked.
                    await UIFlushed();
                }
                finally
                {
                    Console.SetOut(console);
                    StateManager.Instance.ChapterDownloadEnded -= onChapter;
                    StateManager.Instance.BookSyncEnded -= onEnded;
                }
                Assert.Contains("\"青石镇的春天\"已经下载完毕", output.ToString());
                var chapters = DBService.BookChapters(1, 1001);
                Assert.Equal(new[] { 11, 12, 13 }, chapters.Select(c => c.ChapterID).OrderBy(id => id));
                Assert.All(chapters, c => Assert.Equal(1, c.DownloadStatus));
                // SNBPath is stored with backslashes (for example "1_1002\23.snb"), so they are
                // replaced to build a path under the snb folder.
                Assert.All(chapters, c => Assert.True(File.Exists(Path.Combine(dir, "snb", c.SNBPath.Replace('\\', '/')))));
                Assert.Contains((3, 100), progress);
            }
        }

        // SuspendSyncBook: a suspension that cannot take effect is kept and retried when the download is prepared,
        // until it takes effect, and then no longer.
        [Fact]
        public async Task SuspendSyncBookIsRetriedWhenPrepared()
        {
            await TestEnv.FreshAsync();
            BookShelfService shelf = BookShelfService.Instance;
            // Each call clears book 9/99 from StateManager, then reports a new SyncBook as
            // prepared with the given IsStarted flag.
            async Task<Work> Prepared(bool started)
            {
                var work = new SyncBook(9, 99, "10001") { IsStarted = started };
                StateManager.Instance.Unregister(9, 99);
                StateManager.Instance.OnBookChapterDownloadPrepared(9, 99, new FutureImpl(work));
                await UIFlushed();
                return work;
            }
            try
            {
                // Nothing is registered yet, so the suspension cannot take effect and false is
                // returned, but the request is kept.
                Assert.False(shelf.SuspendSyncBook(9, 99));
                // A work that has already started is not suspended, and the kept request stays
                // pending.
                Assert.False((await Prepared(true)).IsSuspended);
                Assert.True((await Prepared(false)).IsSuspended);
                Work next = await Prepared(false);
                // The request was used up on the previous unstarted work, so the next one is not
                // suspended.
                Assert.False(next.IsSuspended);
                // With an unstarted work registered, the suspension takes effect at once.
                Assert.True(shelf.SuspendSyncBook(9, 99));
                Assert.True(next.IsSuspended);
            }
            finally
            {
                // Removes book 9/99 from the shared StateManager so its state does not reach other
                // tests.
                StateManager.Instance.Unregister(9, 99);
            }
        }
    }
}
