/*
 * Synchronises the current user's bookshelf with the server, or with the database for a local
 * user. OpShelfBookList turns the shelf into a comma-separated "RpID_BookId" string of books that
 * need fresh info and removes stale local rows. DownloadBasicInfo fetches that info in batches,
 * stores it and reports the visible books, then queues cover downloads and, if NeedSyncChapterInfo
 * is set, chapter syncs. The StateManager shelf-syncing flag brackets the run, and a CollateShelf
 * work is queued once Execute gets past the shelf request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;


namespace Com.ZalnoVel.Service.ApiTask
{
    public class SyncShelf : Work
    {
        /// <summary>
        /// Minimum characters per basic-info request; NextSection stretches each batch to the next
        /// comma so no id is cut in half.
        /// </summary>
        private const int SIGLE_BASICINFO_SIZE = 1000;

        public SyncShelf()
        {
            NeedSyncChapterInfo = false;
        }

        protected override void ConstructArgs()
        {
            Args = new Com.ZalnoVel.Service.ThreadPool.WorkEventArgs();
            // Execute does not change this result, so listeners of Ended always read "Error".
            Args.Result = "Error";
        }

        /// <summary>
        /// Each fetched book gets this handler once: either on the Ended event of its
        /// DownloadCover, or through a direct call with a success result when the cover is already
        /// on disk.
        /// </summary>
        public Com.ZalnoVel.Service.ThreadPool.WorkEventHandler CoverDownloaded
        {
            get;
            set;
        }

        public bool NeedSyncChapterInfo
        {
            get;
            set;
        }

        public override async Task Execute()
        {

            // When this returns false, listeners get null and the run stops without touching the
            // flag.
            bool isSyncing = StateManager.Instance.SetShelfSyncing(true);
            if (!isSyncing)
            {
                StateManager.Instance.OnBookInfoSyncEnded(null);
                return;
            }
            ICollection<Book> books = null;
            if (ApiPoolData.Instance.UserStatus != UserStatus.Local)
            {

                HttpRes res = await ApiPool.Instance.ShelfGetBookList(uint.MaxValue,false);


                // A failed shelf request falls back to the locally stored books; CollateShelf is
                // not queued on this path.
                if (!res.IsOk)
                {
                    var localbooks = DBService.UserBooks(ApiPoolData.Instance.UserID, true).ToList();
                    StateManager.Instance.OnBookInfoSyncEnded(localbooks);
                    StateManager.Instance.SetShelfSyncing(false);
                    return;
                }
                
                books = res.ToArray<Book>("data.entry");
            }
            else
            {
                books = DBService.UserBooks(ApiPoolData.Instance.UserID, true);
            }


            // A null result (no current user) or an empty one both mean no basic info is fetched.
            string rpbooks = await this.OpShelfBookList(books);
            if (!string.IsNullOrEmpty(rpbooks))
            {
                await DownloadBasicInfo(rpbooks);
            }
            else
            {
                // On the fetch path the flag is cleared by DownloadBasicInfo instead.
                StateManager.Instance.OnBookInfoSyncEnded(books.ToList());
                StateManager.Instance.SetShelfSyncing(false);
            }
            // Queued after both branches, including after a failed basic-info batch.
            var pool = new CollateShelf(ApiPoolData.Instance.UserID, ApiPoolData.Instance.SDID);
            ThreadPoolUtils.CollateShelf(new Work[] { pool });
        }


        private async Task DownloadBasicInfo(string rpbookIds)
        {
            var books = new List<Book>();
            int begin = 0;
            // Example with a 2500-character id list: batches cover 0..1004 (comma at 1005),
            // 1006..2009, then 2011..2499; NextSection then gets 2501 and returns 2500, which ends
            // the loop.
            int end = NextSection(rpbookIds, begin);
            while (end < rpbookIds.Length)
            {
                // end is inclusive and points at the last character before a comma, hence the +1.
                string rps = rpbookIds.Substring(begin, end - begin + 1);
                HttpRes res = await ApiPool.Instance.BookGetBasicInfoList(rps);
                if (!res.IsOk)
                {
                    // A failed batch ends the sync as a failed shelf request does: listeners get
                    // the locally stored books and the flag is cleared.
                    StateManager.Instance.OnBookInfoSyncEnded(DBService.UserBooks(ApiPoolData.Instance.UserID, true).ToList());
                    StateManager.Instance.SetShelfSyncing(false);
                    return;
                }
                var bss = res.ToArray<Book>("data.entry");
                // ToList copies the entries, so clearing bss afterwards leaves books intact.
                books = books.Concat(bss).ToList();
                bss.Clear();
                // Skips the comma that follows end.
                begin = end + 2;
                end = NextSection(rpbookIds, begin);
            }


            var recentBooks = new List<Book>();
            foreach (var book in books)
            {
                if (book.IsDeleted ||  DBService.IsReservedBook(book))
                {
                    continue;
                }
                // The local cover path is recorded only for a cover already on disk; DownloadCover
                // records it once the download succeeds.
                if (await CommonUtil.FileExists(GlobleData.CoverStorageFolder, CommonUtil.GenCoverFileName(book.RpID, book.BookId)))
                    book.CoverImageLocalURL = CommonUtil.GenCoverFileName(book.RpID, book.BookId);
                recentBooks.Add(book);
            }


            // All fetched books are stored, deleted and reserved ones included, while listeners
            // get only recentBooks.
            DBService.UpdateUserBooks(ApiPoolData.Instance.UserID, books);
            StateManager.Instance.OnBookInfoSyncEnded(recentBooks);


           

            IList<Work> pool = new List<Work>();
            // Covers are handled for every fetched book, not only those in recentBooks.
            foreach (var book in books)
            {
                if (!await CommonUtil.FileExists(GlobleData.CoverStorageFolder, CommonUtil.GenCoverFileName(book.RpID, book.BookId)))
                {
                    Work cover = new DownloadCover(book);
                    if (CoverDownloaded != null)
                    {
                        cover.Ended += CoverDownloaded;
                    }
                    pool.Add(cover);
                }
                else
                {
                    Com.ZalnoVel.Service.ThreadPool.WorkEventArgs args = new Com.ZalnoVel.Service.ThreadPool.WorkEventArgs();
                    var result = new CoverDownloadEndResult();
                    result.RpID = book.RpID;
                    result.BookId = book.BookId;
                    result.CoverLocalPath = book.CoverImageLocalURL;
                    args.Result = result;
                    args.Status = WorkStatus.SUCCESS;
                    if (CoverDownloaded != null)
                    {
                        CoverDownloaded(this, args);
                    }
                }
            }
            // Cover downloads run on the pool; the direct CoverDownloaded calls above have already
            // run on this path.
            ThreadPoolUtils.Cover(pool);

            if (NeedSyncChapterInfo)
            {
                IList<Work> reqs = new List<Work>();
                foreach (var book in books)
                {
                    SyncBook req = new SyncBook(book.RpID, book.BookId, ApiPoolData.Instance.UserID, 0);
                    reqs.Add(req);
                }
                ThreadPoolUtils.SyncBook(reqs);
            }

           
            // When chapter syncs were queued, the flag stays set after this method returns.
            if (!NeedSyncChapterInfo)
            {
                StateManager.Instance.SetShelfSyncing(false);
            }
        }

        /// <summary>
        /// Returns the inclusive end index of the batch starting at endIndex; a start at or past
        /// the string's end returns Length, which stops the caller's loop.
        /// </summary>
        private int NextSection(string rpbookIds, int endIndex)
        {
            if (endIndex >= rpbookIds.Length)
            {
                return rpbookIds.Length;
            }
            endIndex += SIGLE_BASICINFO_SIZE;
            if (endIndex >= rpbookIds.Length)
            {
                // The remaining text is shorter than a batch, so it all goes in this last one.
                return rpbookIds.Length - 1;
            }

            int index = rpbookIds.IndexOf(',', endIndex);
            if (index != -1)
            {
                // Stops just before the comma so the caller's Substring excludes it.
                return index - 1;
            }
            else
            {
                return rpbookIds.Length - 1;
            }


        }

        /// <summary>
        /// 帮助检查书籍是否已删除，如果已删除则从书架中移除
        /// </summary>
        private async Task<string> OpShelfBookList(ICollection<Book> books)
        {


            StringBuilder sb = new StringBuilder();
            IDictionary<string, Book> bookMap = new Dictionary<string, Book>();
            IDictionary<string, Book> localBookMap = new Dictionary<string, Book>();

            // With no current user nothing is filtered or removed and null is returned.
            User user = DBService.CurrentUser();
            if (user != null)
            {

                // Books marked deleted locally are never queued for fetching and are kept out of
                // the removal pass below.
                ICollection<Book> localBooksIds = DBService.UserBooksOnlyDeleted(user.UserId, true);
                foreach (var b in localBooksIds)
                {
                    localBookMap[b.RpID + "_" + b.BookId] = b;
                }
                foreach (var book in books)
                {
                    if (book.IsDeleted)
                    {
                        await GlobleData.Log.InfoAsync("shelf get book skip deleted book :" + book.Name);
                        continue;
                    }
                    // Only books whose BookFormat is 0 are synced.
                    if (book.BookFormat != 0)
                    {
                        await GlobleData.Log.InfoAsync("shelf get book skip non-text book :" + book.Name);
                        continue;
                    }
                    if (book.AuditStatus == -1)
                    {
                        await GlobleData.Log.InfoAsync("shelf get book skip banned book :" + book.Name);
                        continue;
                    }
                 

                    // Reserved books are neither queued nor removed.
                    if (!DBService.IsReservedBook(book))
                    {
                        string bookIdItem = book.RpID + "_" + book.BookId;
                        if (!localBookMap.ContainsKey(bookIdItem))
                        {
                            sb.Append(bookIdItem);
                            sb.Append(",");
                            bookMap[bookIdItem] = book;
                        }
                    }
                }
                // This clears the caller's collection.
                books.Clear();
                if (!string.IsNullOrEmpty(sb.ToString()))
                {
                    // Drops the trailing comma, e.g. "3_17,3_20," becomes "3_17,3_20".
                    sb.Length = sb.Length - 1;
                }
            }
            else
            {
                return null;
            }


            // Includes books marked deleted, which the check below compares against localBookMap.
            ICollection<Book> localbooks = DBService.UserBooksWithDeleted(user.UserId, true);
            foreach (var localBook in localbooks)
            {
                string bookIdItem = localBook.RpID + "_" + localBook.BookId;
                // Any local book that was not queued here and is not reserved is removed from the
                // shelf; a book marked deleted is left for CollateShelf to delete on the store.
                if (!bookMap.ContainsKey(bookIdItem) && !localBook.IsReserved && !localBookMap.ContainsKey(bookIdItem))
                {
                    DBService.RemoveUserBook(user.UserId, user.Sdid, localBook.RpID, localBook.BookId);
                }
            }
            localbooks.Clear();

            bookMap.Clear();



            // An empty string means no book needs basic info.
            return sb.ToString();
        }




    }
}
