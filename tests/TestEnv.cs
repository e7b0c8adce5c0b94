using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BookServer;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using Windows.Storage;
using Xunit;

// The library keeps its state in singletons (DBUtils, ApiPoolData, StateManager, BookShelfService): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Com.ZalnoVel.Tests
{
    /// <summary>
    /// What the app does at launch, for each test: a new data folder with its storage folders, the shipped "sys"
    /// database and a new "biz" database; and the in-process store on a free loopback port.
    /// </summary>
    internal static class TestEnv
    {
        public static string Assets => Path.Combine(AppContext.BaseDirectory, "Assets");

        /// <summary>A new data folder and databases; the session data is cleared.</summary>
        public static async Task<string> FreshAsync()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zalnovel-tests", Guid.NewGuid().ToString("N"));
            GlobleData.SNBStorageFolder = new StorageFolder(Path.Combine(dir, "snb"));
            GlobleData.CoverStorageFolder = new StorageFolder(Path.Combine(dir, "covers"));
            File.Copy(Path.Combine(Assets, "sys.db"), Path.Combine(dir, "sys.db"));
            await DBUtils.InitAsync(new Dictionary<string, string> { { "biz", Path.Combine(dir, "biz.db") }, { "sys", Path.Combine(dir, "sys.db") } });
            ClearSession();
            return dir;
        }

        /// <summary>The session data as a new launch of the app finds it.</summary>
        public static void ClearSession()
        {
            var data = ApiPoolData.Instance;
            data.UserID = data.SDID = data.SN = data.LocalSN = null;
            data.Balance = data.UserLevel = 0;
            data.UserStatus = UserStatus.DEFAULT;
            data.IsGetSystemTokenSuccess = false;
        }

        /// <summary>A new store (empty orders, balances at 0) that ApiPool talks to; dispose it at the end.</summary>
        public static BookStore StartStore()
        {
            BookStore store = BookStore.Start();
            ApiPool.Instance.ServerUrl = store.Url;
            return store;
        }

        /// <summary>Queues a work the way the app does and waits for its Ended event.</summary>
        public static Task<WorkEventArgs> Run(Work work, Action<Work> queue, int seconds = 30)
        {
            var ended = new TaskCompletionSource<WorkEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            work.Ended += (s, e) => ended.TrySetResult(e);
            queue(work);
            return ended.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>Account login, then device login, as the app signs a reader in.</summary>
        public static async Task SignIn(string user = "reader", string password = "secret123")
        {
            Assert.Equal(WorkStatus.SUCCESS, (await Run(new ClientLogin(user, password), w => ThreadPoolUtils.Common(w))).Status);
            Assert.Equal(WorkStatus.SUCCESS, (await Run(new DeviceLogin(), w => ThreadPoolUtils.Common(w))).Status);
        }

        /// <summary>Signs the reader in, stores the store's book and syncs its chapters (and downloads them); gives the sdid.</summary>
        public static async Task<string> SignInAndSync(int bookId, bool download = false)
        {
            await SignIn();
            var info = await Run(new RequestBookBasicInfo(1, bookId), w => ThreadPoolUtils.DetailDownload(w));
            DBService.UpdateUserBook(ApiPoolData.Instance.UserID, ((RequestBookBasicInfoResualt)info.Result).rusualtBook);
            var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            WorkEventHandler onBook = (s, e) => ended.TrySetResult(true);
            StateManager.Instance.BookSyncEnded += onBook;
            try
            {
                var sync = await Run(new SyncBook(1, bookId, ApiPoolData.Instance.UserID) { NeedDownloadChapter = download }, w => ThreadPoolUtils.SyncBook(w));
                Assert.True(((SyncBookEndResult)sync.Result).IsSuccess);
                if (download)
                {
                    await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
                }
            }
            finally
            {
                StateManager.Instance.BookSyncEnded -= onBook;
            }
            return ApiPoolData.Instance.SDID;
        }
    }
}
