/*
 * Runs the reader's start-up and then one reading session, in order, against the store whose
 * address is the first argument. It prepares the storage folders and both databases under the data
 * folder and runs the first-run setup once. It then logs in the default user and signs the account
 * and the device in. After that it syncs the shelf, downloads one shelf book and prints its first
 * downloaded chapter. Each wait on queued work goes through a TaskCompletionSource with a timeout,
 * so a step that never signals ends the program with a TimeoutException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.EBook;
using Com.ZalnoVel.Service.ThreadPool;
using Windows.Storage;

namespace Com.ZalnoVel.Example
{
    /// <summary>
    /// What the reader app does at launch, then what a reader does:
    /// dotnet run --project example -- &lt;store address&gt; &lt;data folder&gt;
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Exit code 2 marks missing arguments.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example <store address> <data folder>");
                return 2;
            }
            ApiPool.Instance.ServerUrl = args[0];
            string data = args[1];
            string assets = Path.Combine(AppContext.BaseDirectory, "Assets");

            // Launch: storage folders and the two databases (the app ships "sys").
            GlobleData.SNBStorageFolder = new StorageFolder(Path.Combine(data, "snb"));
            GlobleData.CoverStorageFolder = new StorageFolder(Path.Combine(data, "covers"));
            string sys = Path.Combine(data, "sys.db");
            // Copies only when absent, so an existing sys.db and its data are kept.
            if (!File.Exists(sys))
            {
                File.Copy(Path.Combine(assets, "sys.db"), sys);
            }
            await DBUtils.InitAsync(new Dictionary<string, string> { { "biz", Path.Combine(data, "biz.db") }, { "sys", sys } });

            if (DBService.IsFirstRun())
            {
                // Run waits for the copy work to end before the default user and the first-run
                // flag are written.
                await Run(new CopyNativeBookData(new StorageFolder(Path.Combine(assets, "NativeBook")), GlobleData.SNBStorageFolder), w => ThreadPoolUtils.Common(w));
                DBService.UpdateCurrentUser(new User { UserId = "__Zalnovel_Default__", IsFirstLogin = true });
                DBService.UpdateFirstRun(false);
                Console.WriteLine("first run: native books copied, default user created");
            }

            await Run(new DefaultUserLogin(), w => ThreadPoolUtils.Common(w));
            PrintShelf("default user's shelf");

            // A reader signs in with the store's user.
            WorkEventArgs login = await Run(new ClientLogin("reader", "secret123"), w => ThreadPoolUtils.Common(w));
            Console.WriteLine("account login: {0}, user {1}, balance {2}", login.Status, ApiPoolData.Instance.UserID, ApiPoolData.Instance.Balance);
            WorkEventArgs device = await Run(new DeviceLogin(), w => ThreadPoolUtils.Common(w));
            Console.WriteLine("device login: {0}, sdid {1}", device.Status, ApiPoolData.Instance.SDID);

            // The handler is subscribed before RaiseSyncShelf, so an end that arrives at once is
            // not missed.
            var shelfSynced = new TaskCompletionSource<bool>();
            EventHandler onSynced = (s, e) => shelfSynced.TrySetResult(true);
            BookShelfService.Instance.SetUserId(ApiPoolData.Instance.UserID);
            BookShelfService.Instance.OnBookInfoSyncEnded += onSynced;
            BookShelfService.Instance.RaiseSyncShelf();
            // Throws TimeoutException after 30 seconds without an end.
            await shelfSynced.Task.WaitAsync(TimeSpan.FromSeconds(30));
            BookShelfService.Instance.OnBookInfoSyncEnded -= onSynced;
            PrintShelf("synced shelf");

            // Download one book of the shelf and read its first chapter.
            Book book = DBService.UserBooks(ApiPoolData.Instance.UserID, false).First();
            var bookSynced = new TaskCompletionSource<bool>();
            // The handler does not check which book ended, so the first BookSyncEnded of any book
            // completes the wait.
            WorkEventHandler onBook = (s, e) => bookSynced.TrySetResult(true);
            StateManager.Instance.BookSyncEnded += onBook;
            ThreadPoolUtils.SyncBook(new SyncBook(book.RpID, book.BookId, ApiPoolData.Instance.UserID) { NeedDownloadChapter = true });
            await bookSynced.Task.WaitAsync(TimeSpan.FromSeconds(60));
            StateManager.Instance.BookSyncEnded -= onBook;
            // First throws InvalidOperationException when no chapter was downloaded, as it does
            // above when the shelf is empty.
            Chapter chapter = DBService.DownloadedBookChapters(book.RpID, book.BookId).First();
            var text = await SnbEngine.OpenTextChapter(ApiPoolData.Instance.SDID, book.RpID, book.BookId, chapter.ChapterID);
            Console.WriteLine("《{0}》 chapter {1}: {2}", book.Name, chapter.ChapterID, text.ContentStr);
            return 0;
        }

        /// <summary>
        /// Queues a work and waits for its Ended event.
        /// </summary>
        private static Task<WorkEventArgs> Run(Work work, Action<Work> queue)
        {
            var ended = new TaskCompletionSource<WorkEventArgs>();
            // Attached before queuing so a quick end is caught; TrySetResult ignores any later
            // Ended.
            work.Ended += (s, e) => ended.TrySetResult(e);
            queue(work);
            // After 30 seconds the returned task fails with TimeoutException.
            return ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        private static void PrintShelf(string title)
        {
            Console.WriteLine(title + ":");
            foreach (var book in BookShelfService.Instance.UserBooks)
            {
                Console.WriteLine("  {0}_{1} 《{2}》", book.RpID, book.BookId, book.BookName);
            }
        }
    }
}
