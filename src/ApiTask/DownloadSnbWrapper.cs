/*
 * Turns one book's pending chapters into a queue of DownloadSnb tasks for the thread pool.
 * PreExecute asks the database which chapters still need downloading and reports the book's
 * chapter counts to StateManager. It then builds one task per chapter, and the pool pulls those
 * tasks through HasNext and Next. When nothing is pending, the book is reported as fully synced
 * and unregistered, and PreExecute returns false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using SnbDecodeWinRT;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class DownloadSnbWrapper : CollectionWorkWrapper
    {
        protected string Sdid { get; set; }
        protected int RpId { get; set; }
        protected int BookId { get; set; }
        protected int Filetype { get; set; }

        /// <summary>
        /// Must be set before PreExecute, which uses it as the book's total when reporting chapter
        /// counts.
        /// </summary>
        public int TotalDownloadableChapterCount { get; set; }

        /// <summary>
        /// Attached to each chapter task's Ended event in PreExecute, so it has to be assigned
        /// before that call.
        /// </summary>
        public WorkEventHandler ChapterDownloaded { get; set; }

        /// <summary>
        /// Starts at -1 so that the first Next returns element 0; HasNext is then true while index
        /// + 1 is below the task count.
        /// </summary>
        int index = -1;
        IList<Work> _chapterTasks = new List<Work>();

        public DownloadSnbWrapper(string sdid, int rpId, int bookId, int filetype)
        {
            this.Sdid = sdid;
            this.RpId = rpId;
            this.BookId = bookId;
            this.Filetype = filetype;
        }

        public override bool HasNext
        {
            get
            {
                return index + 1 < _chapterTasks.Count;
            }
        }

        public override Work Next
        {
            // Pre-increments without checking the count, so calling it when HasNext is false makes
            // the list indexer throw.
            get { return _chapterTasks[++index]; }
        }

        protected async override void ConstructArgs()
        {
        }

        public async override Task<bool> PreExecute()
        {
            await base.PreExecute();     

            var chapters = DBService.GetChaptersNeedDownload(Sdid, RpId, BookId);
            if (chapters.Count == 0)
            {
                // With nothing pending, every downloadable chapter is recorded as local and zero
                // as remaining.
                DBService.SaveBookChapterCountInfo(RpId, BookId, ApiPoolData.Instance.UserID, TotalDownloadableChapterCount, 0);
                DBService.UpdateBookLastUpdateTime(RpId, BookId);
                StateManager.Instance.OnBookChapterInfoSyncEnded(RpId, BookId, TotalDownloadableChapterCount, TotalDownloadableChapterCount, true);

                StateManager.Instance.OnBookSyncEnded(RpId, BookId);

                StateManager.Instance.Unregister(RpId, BookId);
            }
            else
            {
                // Reports how many chapters are already local, e.g. a total of 20 with 5 pending
                // gives 15.
                StateManager.Instance.OnBookChapterInfoSyncEnded(RpId, BookId, TotalDownloadableChapterCount, TotalDownloadableChapterCount - chapters.Count, true);
            }

            foreach (var ch in chapters)
            {
                DownloadSnb task = new DownloadSnb(ch, Filetype);
                if (ChapterDownloaded != null)
                    task.Ended += ChapterDownloaded;

                _chapterTasks.Add(task);
            }
            // False signals that there are no chapter tasks to run.
            return chapters.Count != 0;
        }

        public override bool Equals(object obj)
        {
            DownloadSnbWrapper other = obj as DownloadSnbWrapper;
            if (other == null)
                return false;
            // Two wrappers for the same RpId and BookId compare equal, whatever their Sdid or
            // Filetype.
            return this.RpId == other.RpId && this.BookId == other.BookId;
        }

    }
}
