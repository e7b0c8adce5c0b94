/*
 * Synchronises one book as a work item: it optionally fetches chapter info, then download info,
 * and when chapter download is requested hands a wrapper to the thread pool. Progress goes to
 * StateManager: the book is registered before chapter info is fetched, and is later either marked
 * prepared with its first download future or unregistered. The shared SyncBookEndResult, exposed
 * through Args, starts as failed and becomes successful only when download info yields a count
 * other than -1.
 */
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// 同步某本书
    /// </summary>
    public class SyncBook : Work
    {
        protected int FileType { get; set; }

        protected int RpId { get; set; }
        protected int BookId { get; set; }
        protected string UserId { get; set; }

        private SyncBookEndResult result;
        private BookHelper helper;

        public SyncBook(int rpId, int bookId, String userId, int fileType = 0)
        {
            this.FileType = fileType;

            this.RpId = rpId;
            this.BookId = bookId;
            this.UserId = userId;


            helper = new BookHelper(rpId, bookId, userId, fileType, false);
            // Defaults fetch chapter info but do not download chapters; callers set the public
            // flags to change this.
            NeedGetChapterInfo = true;
            NeedDownloadChapter = false;
            IsPriorDowloading = true;
            result = new SyncBookEndResult()
            {
                BookId = bookId,
                RpId = rpId,
                IsSuccess = false,
            };
        }

        /// <summary>
        /// 请求章节信息和订阅信息
        /// </summary>
        public bool NeedGetChapterInfo { get; set; }

        /// <summary>
        /// 下载章节
        /// </summary>
        public bool NeedDownloadChapter { get; set; }

        /// <summary>
        /// 是否下载优先，用户发起下载，下载优先
        /// </summary>
        public bool IsPriorDowloading { get; set; }

        /// <summary>
        /// 回调函数，每下载完成一个章节 执行一次
        /// </summary>
        public WorkEventHandler ChapterDownloaded { get; set; }

        protected override void ConstructArgs()
        {
            this.Args = new WorkEventArgs();

            // Args.Result holds the same object Execute later updates, so listeners see the final
            // IsSuccess.
            Args.Result = result;
        }

        public override async Task Execute()
        {
            if (NeedGetChapterInfo)
            {
                // Failed chapter info leaves IsSuccess false and skips the download step.
                if (!await GetChapterInfo())
                {
                    // 获取章节信息成功后，需要下载完信息，否则无法传输，返回失败
                    return;
                }
            }

            if (await GetDownloadInfo())
            {
                result.IsSuccess = true;
            }

        }

        /// <summary>
        /// 获取下载信息
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetDownloadInfo()
        {

            // 实际应下载的章节数目
            int totalDownLoadableChapterCount = await helper.GetDownloadInfo();

            // 处理订阅信息为空的书
            if (NeedDownloadChapter && totalDownLoadableChapterCount != -1)
            {


                // 下载书的章节
                DownloadSnbWrapper wrapper = new DownloadSnbWrapper(ApiPoolData.Instance.SDID, RpId, BookId, FileType);

                // The wrapper receives the caller's chapter callback and the downloadable count
                // returned by helper.GetDownloadInfo.
                wrapper.ChapterDownloaded = ChapterDownloaded;

                wrapper.TotalDownloadableChapterCount = totalDownLoadableChapterCount;

                ICollection<IFuture> futures = null;

                // User-started downloads go through DownloadChapter, background sync through
                // SyncChapter.
                if (this.IsPriorDowloading)
                {
                    futures = ThreadPoolUtils.DownloadChapter(wrapper);

                }
                else
                {
                    futures = ThreadPoolUtils.SyncChapter(wrapper);

                }

                // Only the first returned future is reported; ElementAt(0) throws if the
                // collection is empty.
                StateManager.Instance.OnBookChapterDownloadPrepared(this.RpId, this.BookId, futures.ElementAt(0));


            }
            else
            {
                // Reached when no download is wanted or the count is -1, so the book is dropped
                // from tracking.
                StateManager.Instance.Unregister(RpId, BookId);


            }

            return totalDownLoadableChapterCount != -1;
        }

        /// <summary>
        /// 获取章节信息
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetChapterInfo()
        {
            // Registers the book, loaded by its RpId and BookId, with state 0 before the chapter
            // info request.
            StateManager.Instance.Register(DBService.FetchBookByBizPK(RpId, BookId), 0);

            return await helper.GetChapterInfo();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is SyncBook))
                return false;
            SyncBook work = obj as SyncBook;

            // Works match by RpId, BookId and UserId, so the same book for another user is a
            // different work.
            return this.RpId == work.RpId && this.BookId == work.BookId && this.UserId.Equals(work.UserId);
        }
    }

    public class SyncBookEndResult
    {
        public int RpId { get; set; }

        public int BookId { get; set; }

        public bool IsSuccess { get; set; }
    }

}
