/*
 * Holds, in one process-wide instance, the download progress of each book being synced and the
 * future of its download. Both are keyed by rpId and bookId joined with an underscore, and a flag
 * records whether a shelf sync is running. Download tasks report through the On methods. The
 * manager updates its counts under a lock on itself and raises the matching event queued through
 * UIDispatcher.BeginInvoke. A book is registered before its chapters report and is removed once
 * all its downloadable chapters have succeeded or failed; removing the last book clears the
 * shelf-sync flag.
 */
using Com.ZalnoVel.Common.Crash;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Service.ApiTask;
using Com.ZalnoVel.Service.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Com.ZalnoVel.Service.ThreadPool
{
    public sealed class StateManager
    {
        /// <summary>
        /// 书架信息已完成
        /// </summary>
        public event WorkEventHandler BookInfoSyncEnded;

        /// <summary>
        /// 书架章节信息已完成
        /// </summary>
        public event WorkEventHandler BookChapterInfoSyncEnded;

        /// <summary>
        /// 书籍下载完成
        /// </summary>
        public event WorkEventHandler BookSyncEnded;

        /// <summary>
        /// 章节下载完成
        /// </summary>
        public event WorkEventHandler ChapterDownloadEnded;

        /// <summary>
        /// 章节下载任务得而创建完成
        /// </summary>
        public event WorkEventHandler BookChapterDownloadPrepared;

        /// <summary>
        /// Progress for one registered book; each field is read and written under the manager's
        /// lock.
        /// </summary>
        protected class WrapperBook
        {
            public Book book;

            /// <summary>
            /// 书籍总章节数
            /// </summary>
            public int totalChapterCount;

            /// <summary>
            /// 购买了的章节数
            /// </summary>
            public int downloadableChapterCount;

            /// <summary>
            /// 本地已有的章节数
            /// </summary>
            public int localChapterCount;

            /// <summary>
            /// 下载失败的章节数
            /// </summary>
            public int failureDownloadedChapterCount;
        }

        /// <summary>
        /// Keys join rpId and bookId with an underscore, so rpId 3 and bookId 42 give "3_42"; the
        /// futures map uses the same keys.
        /// </summary>
        private IDictionary<string, WrapperBook> books = new Dictionary<string, WrapperBook>();

        private IDictionary<string, IFuture> futures = new Dictionary<string, IFuture>();

        /// <summary>
        /// Made once when the type is initialised, so every thread gets the same instance.
        /// </summary>
        private static StateManager instance = new StateManager();

        /// <summary>
        /// Read and written under the lock on this instance, through SetShelfSyncing.
        /// </summary>
        private bool isShelfSyncing;

        private StateManager()
        {
        }

        public static StateManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new StateManager();
                }
                return instance;
            }
        }

        /// <summary>
        /// Works as a try-acquire. Passing true returns false if a sync is already running, and
        /// otherwise claims it and returns true. Passing false always clears the flag and returns
        /// true.
        /// </summary>
        public bool SetShelfSyncing(bool sync)
        {
            bool ret = true;
            lock (this)
            {
                if (!sync)
                {
                    isShelfSyncing = false;
                }
                else
                {
                    if (isShelfSyncing)
                    {
                        ret = false;
                    }
                    else
                    {
                        isShelfSyncing = true;
                    }
                }
            }
            return ret;
        }

        public void OnBookInfoSyncEnded(IList<Book> books)
        {
            WorkEventArgs args = new WorkEventArgs();
            args.Result = books;
            args.Status = WorkStatus.SUCCESS;

            // The handler is looked up when the queued call runs, not now, so only handlers
            // attached by then receive the event.
            UIDispatcher.BeginInvoke(() =>
            {
                if (BookInfoSyncEnded != null)
                {
                    BookInfoSyncEnded(this, args);
                }
            });
        }

        /// <summary>
        /// A book that is not registered is ignored and no event is raised. For a registered book
        /// the downloadable and local counts are overwritten, which sets the target that
        /// OnChapterDownloadEnded compares against.
        /// </summary>
        public void OnBookChapterInfoSyncEnded(int rpId, int bookId, int chapterCount, int localChapterCount, bool isSuccess)
        {
            String key = rpId + "_" + bookId;
            lock (this)
            {
                if (!books.ContainsKey(key))
                {
                    return;
                }
                else
                {
                    WrapperBook wbook = books[key];

                    //刷新章数量
                    wbook.downloadableChapterCount = chapterCount;
                    wbook.localChapterCount = localChapterCount;
                }
            }

            WorkEventArgs args = new WorkEventArgs();
            args.Result = new ChapterInfoSyncResult
            { 
                RpID = rpId, 
                BookId = bookId, 
                ChapterCount = chapterCount, 
                LocalChapterCount = localChapterCount, 
                IsSuccess = isSuccess 
            };
            // A failure maps to ERROR, which has the same value as FAILURE.
            args.Status = isSuccess ? WorkStatus.SUCCESS : WorkStatus.ERROR;

            UIDispatcher.BeginInvoke(() =>
            {
                if (BookChapterInfoSyncEnded != null)
                {
                    BookChapterInfoSyncEnded(this, args);
                }
            });
        }

        /// <summary>
        /// Each finished chapter, good or not, adds one to the book's success or failure count
        /// under the lock.
        /// </summary>
        public void OnChapterDownloadEnded(int rpId, int bookId, int chapterId, bool isSuccess)
        {
            //触发章节下载事件

            WorkEventArgs args = new WorkEventArgs();
            WrapperBook book = null;
            bool isEnd = false;

            lock (this)
            {
                string key = rpId + "_" + bookId;
              
                //书籍任务已经被取消
                if (!books.ContainsKey(key))
                {
                    return;
                }
                book = books[key];

                if (isSuccess)
                {
                    book.localChapterCount++;
                }
                else
                {
                    book.failureDownloadedChapterCount++;
                }

                //总共已完成的章节 = 失败的章节 + 已下载的购买的章节 (这里不控制是否需要处理下载失败的章节)
                if (book.downloadableChapterCount == book.localChapterCount + book.failureDownloadedChapterCount)
                {
                    // Reached when successes plus failures equal the downloadable count exactly.
                    // For example, downloadable 10 with 7 local and 2 failed: one more success
                    // makes 8 + 2 = 10. Register starts the downloadable count at 0, so
                    // OnBookChapterInfoSyncEnded must set it first.
                    isEnd = true;
                }

                // The status reflects this chapter alone, not whether the book has ended.
                args.Status = (isSuccess ? WorkStatus.SUCCESS : WorkStatus.ERROR);

                ChapterDownloadResult chapterDLResult = new ChapterDownloadResult();
                chapterDLResult.RpID = rpId;
                chapterDLResult.BookId = bookId;
                chapterDLResult.ChapterID = chapterId;
                chapterDLResult.ChapterCount = book.downloadableChapterCount;
                chapterDLResult.LocalChapterCount = book.localChapterCount;
                chapterDLResult.ChapterCountHasTried = book.localChapterCount + book.failureDownloadedChapterCount;
                chapterDLResult.IsSuccess = isSuccess;

                args.Result = chapterDLResult;
            }

            // The event is queued after the lock is released. Its args were filled inside the
            // lock, so they hold the counts as of this chapter.
            UIDispatcher.BeginInvoke(() =>
            {
                if (ChapterDownloadEnded != null)
                {
                    ChapterDownloadEnded(this, args);
                }
            });

            //书籍下载完成
            if (isEnd)
            {
                //更新书籍的本地章节数
                Book bookInfo = DBService.FetchBookByBizPK(book.book.RpID, book.book.BookId);
                // The book's final success count is written to its stored row before the book is
                // dropped from tracking.
                bookInfo.LocalChapterCount = book.localChapterCount;
                DBUtils.Update(bookInfo);

                //标识一本已下载完成
                OnBookSyncEnded(book.book.RpID, book.book.BookId);

                //将此书下载任务从管理列表中删除
                Unregister(book.book.RpID, book.book.BookId);
            }
        }

        public void OnBookSyncEnded(int rpId, int bookId)
        {
            //通知书架进度条隐藏
            WorkEventArgs args = new WorkEventArgs();
            args.Status = WorkStatus.SUCCESS;

            BookSyncResult result = new BookSyncResult
            {
                RpId = rpId,
                BookId = bookId,
            };
            args.Result = result;

            UIDispatcher.BeginInvoke(() =>
            {
                if (BookSyncEnded != null)
                {
                    BookSyncEnded(this, args);
                }
            });
        }

        /// <summary>
        /// Stores the future under the book's key so TrySuspendSyncBook and TryResumeSyncBook can
        /// find it, then announces it with the future in the result.
        /// </summary>
        public void OnBookChapterDownloadPrepared(int rpId, int bookId, IFuture future)
        {
            WorkEventArgs args = new WorkEventArgs();
            args.Status = WorkStatus.SUCCESS;

            BookChapterDownloadPreparedResult result = new BookChapterDownloadPreparedResult
            {
                RpId = rpId,
                BookId = bookId,
                Future = future
            };
            args.Result = result;
            // A download prepared again for the same book replaces the future stored before.
            lock (this)
            {
                futures[String.Format("{0}_{1}", rpId, bookId)] = future;
            }

            UIDispatcher.BeginInvoke(() =>
            {
                if (BookChapterDownloadPrepared != null)
                {
                    BookChapterDownloadPrepared(this, args);
                }
            });
        }

        /// <summary>
        /// Always returns true. A book already registered keeps its entry and counts, and the new
        /// total is ignored; a new entry starts all counts at 0.
        /// </summary>
        public bool Register(Book _book,
            int _totalChapterCount)
        {
            lock (this)
            {
                String key = _book.RpID + "_" + _book.BookId;
                if (!books.ContainsKey(key))
                {
                    books[key] = new WrapperBook()
                    {
                        book = _book,
                        totalChapterCount = _totalChapterCount,
                        localChapterCount = 0,
                        downloadableChapterCount = 0,
                        failureDownloadedChapterCount = 0
                    };
                }
            }

            return true;
        }

        /// <summary>
        /// 返回书章的总数，和已下载数
        /// </summary>
        public bool GetChapterCountInfo(int rpId, int bookId,
             out int totalChapterCount,
             out int successChapterCount,
             out int failedChapterCount)
        {
            lock (this)
            {
                String key = rpId + "_" + bookId;
                if (!books.ContainsKey(key))
                {
                    // A book that is not registered gives -1 in all three outputs and returns
                    // false.
                    totalChapterCount = -1;
                    successChapterCount = -1;
                    failedChapterCount = -1;
                    return false;
                }
                else
                {
                    totalChapterCount = books[key].totalChapterCount;
                    successChapterCount = books[key].localChapterCount;
                    failedChapterCount = books[key].failureDownloadedChapterCount;
                }
            }

            return true;
        }

        public void Unregister(int rpId, int bookId)
        {
            lock (this)
            {
                String key = rpId + "_" + bookId;
                try
                {
                    // The same key is removed from both maps, and removing a key that is not
                    // present does nothing.
                    books.Remove(key);
                    futures.Remove(key);

                    // When the last book is removed, with or without a download, the shelf sync
                    // ends and a new one can start.
                    if (books.Count <= 0)
                    {
                        //所有章节下载完成
                        SetShelfSyncing(false);
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are written to the crash report and not rethrown.
                    CrashReportTrace.WriteException(e);
                }
            }
        }

        /// <summary>
        /// 更新书籍的章节总数
        /// </summary>
        internal bool Update(int rpId, int bookId, int count)
        {
            // Replaces the total chapter count, and returns false for a book that is not
            // registered.
            lock (this)
            {
                String key = rpId + "_" + bookId;
                if (!books.ContainsKey(key))
                {
                    return false;
                }
                else
                {
                    books[key].totalChapterCount = count;
                }
            }
            return true;
        }

        /// <summary>
        /// Suspends under the lock. Returns false when no future is stored for the book or the
        /// future does not suspend.
        /// </summary>
        public bool TrySuspendSyncBook(int rpid, int bookId)
        {
            String key = String.Format("{0}_{1}", rpid, bookId);
            bool isSuccess = false;
            lock (this)
            {
                if (futures.ContainsKey(key))
                {
                    IFuture future = futures[key];
                    isSuccess = future.Suspend();
                }
            }
            return isSuccess;
        }

        public bool TryResumeSyncBook(int rpid, int bookId)
        {
            String key = String.Format("{0}_{1}", rpid, bookId);
            bool isSuccess = false;
            IFuture future;
            // The future is taken under the lock and resumed outside it, since a resume takes the
            // work queue's lock, whose holder may be waiting for this one.
            lock (this)
            {
                futures.TryGetValue(key, out future);
            }
            if (future != null)
            {
                // A future that is not suspended is left alone, and the method returns true.
                if (future.IsSuspended())
                {
                    isSuccess = future.Resume();
                }
                else
                {
                    isSuccess = true;
                }
            }
            return isSuccess;
        }
    }

    /// <summary>
    /// Result carried by BookSyncEnded to identify the finished book.
    /// </summary>
    public class BookSyncResult
    {
        public int RpId
        {
            get;
            set;
        }

        public int BookId
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Result carried by BookChapterDownloadPrepared. It includes the future so the receiver can
    /// suspend, resume or cancel the book's download.
    /// </summary>
    public class BookChapterDownloadPreparedResult
    {
        public int RpId
        {
            get;
            set;
        }

        public int BookId
        {
            get;
            set;
        }

        public IFuture Future
        {
            get;
            set;
        }
    }
}
