/*
 * Keeps the current user's bookshelf in memory as three views of the same BookData objects: a
 * dictionary keyed "RpID_BookId", a flat observable list, and ZoomInCS, a list of first-letter
 * groups that can be headed by a recent-books group keyed 最近. The constructor of the lazily
 * created singleton subscribes to StateManager events, so background sync and download work
 * updates the matching books in place and calls Notify for bound views. ReloadDB reads the user's
 * books from DBService. It either merges them into the live groups, or rebuilds the private _cache
 * groups, which RefreshCache2UI then assigns to ZoomInCS. SetUserId empties every view when the
 * user changes. SuspendSyncBook records books that StateManager refuses to suspend, and retries
 * them when their chapter download is prepared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Logger;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.DataModel;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;

namespace Com.ZalnoVel.Service
{
    public class BookShelfService
    {
        /// <summary>
        /// Caps the recent group built by RefreshRecentRead at the 8 books with the latest
        /// LastOperateTime.
        /// </summary>
        private const int MAX_LAST_OPERATE_COUNT = 8;
        /// <summary>
        /// 刷新书架的最后读取章节的更新
        /// </summary>
        public event EventHandler OnBookInfoSyncEnded;
        #region // eventhandler
        void Instance_ChapterDownloadEnded(object sender, WorkEventArgs args)
        {
            ChapterDownloadResult result = args.Result as ChapterDownloadResult;
            // Uses the same key format as every other lookup in this class; RpID 3 and BookId 120
            // give "3_120". Events for books that are not on the shelf are ignored.
            string key = string.Format("{0}_{1}", result.RpID, result.BookId);

            if (UserBookDict.ContainsKey(key))
            {
                BookData book = UserBookDict[key];
                book.LocalChapterCount = result.LocalChapterCount;
                book.ChapterCount = result.ChapterCount;
                if (result.ChapterCount == 0)
                {
                    book.DownloadPercent = 100;
                }
                else
                {
                    // Integer division truncates the percentage: 7 tried chapters out of 30 give
                    // 700 / 30 = 23. The zero branch above avoids dividing by zero and shows a
                    // book with no chapters as complete.
                    book.DownloadPercent = (result.ChapterCountHasTried     * 100 / result.ChapterCount);
                }

                // Books flagged with new chapters refresh their unread and new counts; any other
                // book only refreshes its download percentage.
                if (book.BookState == BookState.HasNewChapter)
                {
                    book.Notify("UnReadChapterCount");
                    book.Notify("NewChapterCount");
                }
                else
                {
                    book.Notify("DownloadPercent");
                }
            }
        }

        void Instance_BookSyncEnded(object sender, WorkEventArgs args)
        {
            BookSyncResult result = args.Result as BookSyncResult;

            if (args.Status == WorkStatus.SUCCESS)
            {
                // A failed sync changes nothing. On success the matching book goes back to
                // NormalRead, its counts are refreshed and a toast shows its name.
                BookData book = UserBookDict.Values.SingleOrDefault(b => b.RpID == result.RpId && b.BookId == result.BookId);
                if (book != null)
                {
                    book.BookState = BookState.NormalRead;

                    book.Notify("UnReadChapterCount");
                    book.Notify("NewChapterCount");

                    RaiseToast(string.Format("\"{0}\"已经下载完毕", book.BookName));
                }
            }
        }

        private async void Instance_BookInfoSyncEnded(object sender, WorkEventArgs args)
        {
            // Clearing the flag lets RaiseSyncShelf queue another shelf sync.
            IsSyncShelfing = false;

            // currentUserId comes from SetUserId. If the signed-in user changed while the sync
            // ran, the reload is skipped. The reload runs without clear, so existing BookData
            // objects are updated in place and new books are merged into ZoomInCS.
            if (currentUserId == ApiPoolData.Instance.UserID)
            {
                await BookShelfService.Instance.ReloadDB();
            }

            // Subscribers are called after the awaited reload has finished, or at once when the
            // reload was skipped.
            if (OnBookInfoSyncEnded != null)
            {
                this.OnBookInfoSyncEnded(this, null);
            }
        }

        void Instance_BookChapterInfoSyncEnded(object sender, WorkEventArgs args)
        {
            ChapterInfoSyncResult result = args.Result as ChapterInfoSyncResult;
            if (args.Status == WorkStatus.SUCCESS)
            {
                if (UserBookDict.ContainsKey(result.RpID + "_" + result.BookId))
                {
                    // The unread count is read from the current user's database row, not from the
                    // event result. The chapter count from the result also sets
                    // TotalReadableChapterCount.
                    UserBook userbook = DBService.UserUBook(ApiPoolData.Instance.UserID, result.RpID, result.BookId);

                    BookData book = UserBookDict[result.RpID + "_" + result.BookId];
                    book.ChapterCount = result.ChapterCount;
                    book.TotalReadableChapterCount = result.ChapterCount;
                    book.LocalChapterCount = result.LocalChapterCount;
                    book.UnReadChapterCount = userbook.UnreadChapterCount;
                    book.Notify("UnReadChapterCount");
                    book.Notify("NewChapterCount");
                }
            }
        }
        #endregion
        /// <summary>
        /// 弹出Toast提示框
        /// </summary>
        /// <param name="content"></param>
        public void RaiseToast(string content)
        {
            //定义内容模板
            XmlDocument template = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText01);
            // The ToastText01 template holds a single text element, and the content is appended to
            // item 0.
            XmlNodeList nodes = template.GetElementsByTagName("text");
            //为toast内容指定文字信息
            nodes.Item(0).AppendChild(template.CreateTextNode(content));
            ToastNotification toast = new ToastNotification(template);


            //发送
            var notifier = ToastNotificationManager.CreateToastNotifier();
            notifier.Show(toast);
        }

        private static BookShelfService _instance;
        private bool inited;
        /// <summary>
        /// Created on first access, and that first access also wires the StateManager handlers in
        /// the constructor.
        /// </summary>
        public static BookShelfService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BookShelfService();
                }
                return _instance;
            }
        }
        public void Init()
        {
            if (!inited)
            {

            }
        }

        private BookShelfService()
        {
            // The three collections share BookData instances, so changing a book through the
            // dictionary also shows in the list and the groups.
            UserBookDict = new Dictionary<string, BookData>();
            UserBooks = new ObservableCollection<BookData>();
            ZoomInCS = new ObservableCollection<GroupList<BookData>>();
            StateManager.Instance.BookChapterInfoSyncEnded += new Com.ZalnoVel.Service.ThreadPool.WorkEventHandler(Instance_BookChapterInfoSyncEnded);
            StateManager.Instance.BookInfoSyncEnded += new Com.ZalnoVel.Service.ThreadPool.WorkEventHandler(Instance_BookInfoSyncEnded);
            StateManager.Instance.BookSyncEnded += new Com.ZalnoVel.Service.ThreadPool.WorkEventHandler(Instance_BookSyncEnded);
            StateManager.Instance.ChapterDownloadEnded += new Com.ZalnoVel.Service.ThreadPool.WorkEventHandler(Instance_ChapterDownloadEnded);

            StateManager.Instance.BookChapterDownloadPrepared += new WorkEventHandler(Instance_BookChapterDownloadPrepared);
        }

        ~BookShelfService()
        {
            StateManager.Instance.BookChapterInfoSyncEnded -= new Com.ZalnoVel.Service.ThreadPool.WorkEventHandler(Instance_BookChapterInfoSyncEnded);
            StateManager.Instance.BookInfoSyncEnded -= new Com.ZalnoVel.Service.ThreadPool.WorkEventHandler(Instance_BookInfoSyncEnded);
            StateManager.Instance.BookSyncEnded -= new Com.ZalnoVel.Service.ThreadPool.WorkEventHandler(Instance_BookSyncEnded);
            StateManager.Instance.ChapterDownloadEnded -= new Com.ZalnoVel.Service.ThreadPool.WorkEventHandler(Instance_ChapterDownloadEnded);
            StateManager.Instance.BookChapterDownloadPrepared -= new WorkEventHandler(Instance_BookChapterDownloadPrepared);
        }

        /// <summary>
        /// Keys are "RpID_BookId". AddBook, RemoveBook and ReloadDB keep this dictionary and
        /// UserBooks in step.
        /// </summary>
        public Dictionary<string, BookData> UserBookDict { get; set; }
        public ObservableCollection<BookData> UserBooks { get; set; }
        /// <summary>
        /// Letter groups ordered by the first character of their key. Index 0 may hold the 最近
        /// group, which the insertion loops skip so it stays first.
        /// </summary>
        public ObservableCollection<GroupList<BookData>> ZoomInCS { get; set; }

        public bool IsSyncShelfing = false;
        /// <summary>
        /// Returns false without queuing anything while a sync is flagged. The flag is set before
        /// the task is queued and cleared in Instance_BookInfoSyncEnded. The cover handler is
        /// attached to each new task.
        /// </summary>
        public bool RaiseSyncShelf(bool needsyncChapterInfo = false)
        {
            if (!IsSyncShelfing)
            {
                var task = new SyncShelf();
                task.CoverDownloaded += new WorkEventHandler(CoverDownloaded_Ended);
                task.NeedSyncChapterInfo = needsyncChapterInfo;
                IsSyncShelfing = true;
                ThreadPoolUtils.ShelfWork(task);
                return true;
            }

            return false;
        }

        private void CoverDownloaded_Ended(object sender, WorkEventArgs args)
        {
            if (args.Status == WorkStatus.SUCCESS)
            {
                CoverDownloadEndResult result = args.Result as CoverDownloadEndResult;
                // The lookup and the cover update run inside the dispatched callback, so they see
                // the dictionary as it is when the UI thread runs them.
                UIDispatcher.BeginInvoke(
                    async () =>
                    {
                        if (UserBookDict.ContainsKey(result.RpID + "_" + result.BookId))
                        {
                            BookData book = UserBookDict[result.RpID + "_" + result.BookId];
                            book.CoverLocalPath = result.CoverLocalPath;

                            book.LoadCover();
                        }
                    });
            }
        }

        /// <summary>
        /// 正在同步的Tasker回调
        /// </summary>
        public event EventHandler OnSyncShelfEnded;

        /// <summary>
        /// Same steps as AddBook, but the groups are written to _cache instead of ZoomInCS. The
        /// grouping change therefore appears only after RefreshCache2UI, while the dictionary and
        /// list change at once.
        /// </summary>
        public void AddBook2Cache(BookData book)
        {
            string key = string.Format("{0}_{1}", book.RpID, book.BookId);
            if (!UserBookDict.ContainsKey(key))
            {
                this.UserBookDict.Add(key, book);
                this.UserBooks.Add(book);
                // An existing group is matched by the first character of its key against the first
                // letter of the book name.
                var item = _cache.FirstOrDefault(g => g.Key[0] == StringHelper.GetFirstCharLetter(book.BookName));
                if (item != null)
                {
                    item.Add(book);
                }
                else
                {
                    item = new GroupList<BookData>();
                    item.Key = StringHelper.GetFirstCharLetter(book.BookName).ToString();
                    item.Add(book);

                    if (_cache.Count == 0)
                    {
                        _cache.Add(item);
                    }
                    else
                    {
                        bool isAdded = false;
                        // The new group goes before the first non-recent group whose key starts
                        // with an equal or later character. With groups 最近, A, D, M, a new G skips
                        // 最近, passes A and D, and is inserted at index 3 before M. If no group
                        // qualifies, it is appended.
                        for (int i = 0; i < _cache.Count; i++)
                        {
                            if (_cache[i].Key == "最近")
                            {
                                continue;
                            }

                            if (item.Key[0] <= _cache[i].Key[0])
                            {
                                _cache.Insert(i, item);
                                isAdded = true;
                                break;
                            }
                        }
                        if (!isAdded)
                        {
                            _cache.Add(item);
                        }
                    }
                }
            }
        }

        public void RefreshCache2UI()
        {
            // Assigns the reference, so ZoomInCS and _cache become the same collection object.
            // Later AddBook or RemoveBook calls change both.
            ZoomInCS = _cache;
        }

        public void AddBook(BookData book)
        {
            string key = string.Format("{0}_{1}", book.RpID, book.BookId);
            if (!UserBookDict.ContainsKey(key))
            {
                this.UserBookDict.Add(key, book);
                this.UserBooks.Add(book);
                // The grouping steps mirror AddBook2Cache, applied to the live ZoomInCS.
                var item = ZoomInCS.FirstOrDefault(g => g.Key[0] == StringHelper.GetFirstCharLetter(book.BookName));
                if (item != null)
                {
                    item.Add(book);
                }
                else
                {
                    item = new GroupList<BookData>();
                    item.Key = StringHelper.GetFirstCharLetter(book.BookName).ToString();
                    item.Add(book);

                    if (ZoomInCS.Count == 0)
                    {
                        ZoomInCS.Add(item);
                    }
                    else
                    {
                        bool isAdded = false;
                        for (int i = 0; i < ZoomInCS.Count; i++)
                        {
                            if (ZoomInCS[i].Key == "最近")
                            {
                                continue;
                            }

                            if (item.Key[0] <= ZoomInCS[i].Key[0])
                            {
                                ZoomInCS.Insert(i, item);
                                isAdded = true;
                                break;
                            }
                        }
                        if (!isAdded)
                        {
                            ZoomInCS.Add(item);
                        }
                    }
                }
            }
        }

        public void RemoveBook(BookData book)
        {
            // Does nothing for a book whose key is not on the shelf.
            string key = string.Format("{0}_{1}", book.RpID, book.BookId);
            if (UserBookDict.ContainsKey(key))
            {
                UserBookDict.Remove(key);
                UserBooks.Remove(book);
                var item = ZoomInCS.FirstOrDefault(g => g.Key[0] == StringHelper.GetFirstCharLetter(book.BookName));
                if (item != null)
                {
                    item.Remove(book);
                    // A letter group left empty is dropped.
                    if (item.Count == 0)
                    {
                        this.ZoomInCS.Remove(item);
                    }
                }
                if (this.ZoomInCS.Count > 0 && this.ZoomInCS[0].Key == "最近")
                {
                    if (this.ZoomInCS[0].Contains(book))
                    {
                        try { this.ZoomInCS[0].Remove(book); }
                        catch (Exception ex) { }
                    }

                    // If the recent group ends up empty, the whole ZoomInCS collection is cleared,
                    // not only that group.
                    if (this.ZoomInCS[0].Count == 0)
                    {
                        this.ZoomInCS.Clear();
                    }
                }
            }
        }

        public void Clear()
        {
            UserBookDict.Clear();
            UserBooks.Clear();
            ZoomInCS.Clear();
            _cache.Clear();
        }

        private string currentUserId;
        /// <summary>
        /// Passing the current id keeps everything. Any different id, including the first one set,
        /// clears all four collections.
        /// </summary>
        public void SetUserId(string userId)
        {
            if (userId != currentUserId)
            {
                currentUserId = userId;
                this.Clear();
            }
        }
        private ObservableCollection<GroupList<BookData>> _cache = new ObservableCollection<GroupList<BookData>>();

        /// <summary>
        /// There is no await inside, so the body runs to completion before the task is returned.
        /// Without clear, existing entries are updated and new books go through AddBook into the
        /// live groups. With clear, _cache, the dictionary and the list are wiped, but ZoomInCS is
        /// left alone until RefreshCache2UI replaces it.
        /// </summary>
        public async System.Threading.Tasks.Task ReloadDB(bool clear = false)
        {
            ICollection<BookExt> books = DBService.UserBooksExt(ApiPoolData.Instance.UserID, true);

            if (clear)
            {
                _cache.Clear();
                this.UserBookDict.Clear();
                this.UserBooks.Clear();
            }

            foreach (BookExt book in books)
            {
                string key = string.Format("{0}_{1}", book.RpID, book.BookId);

                if (this.UserBookDict.ContainsKey(key))
                {
                    this.UserBookDict[key].Update(book);
                }
                else
                {
                    BookData userBook = new BookData();
                    userBook.Update(book);
                    if (clear)
                    {
                        // This branch fills only the dictionary and list. The groups are rebuilt
                        // from the dictionary below.
                        this.UserBookDict.Add(userBook.RpID + "_" + userBook.BookId, userBook);
                        this.UserBooks.Add(userBook);
                    }
                    else
                    {
                        this.AddBook(userBook);
                    }
                }
            }

            // With clear, _cache is empty here, so the recent group is inserted at index 0 and the
            // letter groups are appended after it.
            RefreshRecentRead(clear);

            if (clear)
            {
                // Groups come out in order of their first letter: books named "Blue", "Apple" and
                // "Bird" give group A and then group B.
                var query = from item in this.UserBookDict.Values
                            orderby StringHelper.GetFirstCharLetter(item.BookName)
                            group item by StringHelper.GetFirstCharLetter(item.BookName) into g
                            select new CharGrouping<char, IGrouping<char, BookData>>(g.Key, g);

                foreach (var grouping in query)
                {
                    GroupList<BookData> item = new GroupList<BookData>();
                    item.Key = grouping.GroupName.ToString();
                    foreach (BookData data in grouping.Items)
                    {
                        item.Add(data);
                    }
                    _cache.Add(item);
                }
                this.RefreshCache2UI();
            }
        }

        public void RefreshRecentRead(bool toCache)
        {
            // The query runs lazily and is enumerated by the foreach below. Fewer than 8 books
            // give a shorter group, and no books give an empty recent group.
            var books = this.UserBookDict.Values.OrderByDescending(b => b.LastOperateTime).Take(MAX_LAST_OPERATE_COUNT);

            if (toCache)
            {
                // An existing 最近 group at index 0 is replaced by a new GroupList rather than
                // edited. Otherwise a new one is inserted at index 0, ahead of every letter group.
                if (_cache.Count > 0 && _cache[0].Key == "最近")
                {
                    GroupList<BookData> lastOperateBook = new GroupList<BookData>();
                    lastOperateBook.Key = "最近";

                    foreach (BookData book in books)
                    {
                        lastOperateBook.Add(book);
                    }
                    _cache[0] = lastOperateBook;
                }
                else
                {
                    GroupList<BookData> lastOperateBook = new GroupList<BookData>();
                    lastOperateBook.Key = "最近";

                    foreach (BookData book in books)
                    {
                        lastOperateBook.Add(book);
                    }
                    _cache.Insert(0, lastOperateBook);
                }
            }
            else
            {
                if (this.ZoomInCS.Count > 0 && this.ZoomInCS[0].Key == "最近")
                {
                    GroupList<BookData> lastOperateBook = new GroupList<BookData>();
                    lastOperateBook.Key = "最近";

                    foreach (BookData book in books)
                    {
                        lastOperateBook.Add(book);
                    }
                    this.ZoomInCS[0] = lastOperateBook;
                }
                else
                {
                    GroupList<BookData> lastOperateBook = new GroupList<BookData>();
                    lastOperateBook.Key = "最近";

                    foreach (BookData book in books)
                    {
                        lastOperateBook.Add(book);
                    }

                    ZoomInCS.Insert(0, lastOperateBook);
                }
            }
        }

        /// <summary>
        /// Holds "RpId_BookId" keys for books whose suspension StateManager refused.
        /// Instance_BookChapterDownloadPrepared retries them.
        /// </summary>
        private List<string> booksTobeSuspend = new List<String>();

        void Instance_BookChapterDownloadPrepared(object sender, WorkEventArgs args)
        {
            if (args.Status == WorkStatus.SUCCESS)
            {
                var analyzeResult = args.Result as BookChapterDownloadPreparedResult;
                // Only successful preparation events for a pending key retry the suspension. The
                // key is removed only when the retry succeeds, so a refused retry waits for the
                // next event.
                if (booksTobeSuspend.Contains(analyzeResult.RpId + "_" + analyzeResult.BookId))
                {
                    if ((StateManager.Instance.TrySuspendSyncBook(analyzeResult.RpId, analyzeResult.BookId)))
                    {
                        booksTobeSuspend.Remove(analyzeResult.RpId + "_" + analyzeResult.BookId);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only if the suspension takes effect now. A successful suspension also
        /// removes any pending retry for the book; otherwise the book is kept for a retry.
        /// </summary>
        public bool SuspendSyncBook(int rpId, int bookId)
        {
            bool returnResult = false;
            // Example: a refused call for rpId 3 and bookId 120 adds "3_120". A second refused
            // call does not add it again. A later success, here or in the prepared handler,
            // removes it.
            if ((StateManager.Instance.TrySuspendSyncBook(rpId, bookId)))
            {
                returnResult = true;
                if (booksTobeSuspend.Contains(rpId + "_" + bookId))
                {
                    booksTobeSuspend.Remove(rpId + "_" + bookId);
                }
            }
            else if (!booksTobeSuspend.Contains(rpId + "_" + bookId))
            {
                booksTobeSuspend.Add(rpId + "_" + bookId);
            }

            return returnResult;
        }
    }
}
