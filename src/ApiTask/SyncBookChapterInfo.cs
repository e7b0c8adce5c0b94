/*
 * Refreshes one book's chapter information without downloading chapters: it fetches chapter info,
 * then VIP chapter info for a non-default user, then download info. Status and the shared
 * ChapterInfoSyncResult start as failed and turn to success only when chapter info succeeded and
 * download info returned a count other than -1.
 */
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class SyncBookChapterInfo : Work
    {
        private BookHelper helper;

        private ChapterInfoSyncResult result;

        public SyncBookChapterInfo(int rpId, int bookId, String userId, int fileType = 0)
        {
            RpId = rpId;
            BookId = bookId;
            UserId = userId;
            FileType = fileType;

            helper = new BookHelper(rpId, bookId, userId, fileType, true);
        }

        protected int RpId { get; set; }
        protected int BookId { get; set; }
        protected String UserId { get; set; }

        protected int FileType { get; set; }

        protected override void ConstructArgs()
        {
            this.Args = new WorkEventArgs();
            // Failure is the default, so every early return leaves the work reported as failed.
            this.Args.Status = WorkStatus.FAILURE;
            result = new ChapterInfoSyncResult();
            result.IsSuccess = false;

            Args.Result = result;
        }

        public override async Task Execute()
        {
            // 请求章节信息–到下载章节列表
            bool chapterInfoOk = await helper.GetChapterInfo();

            // 先请求免费的，非默认用户再请求vip章节
            if (! ApiPoolData.Instance.IsDefaultUser)
            {
                // The VIP request runs even when the free chapter request failed; its failure ends
                // the work at once.
                if (!await helper.GetVipChapterInfo())
                {
                    return;
                }
            }

            if (chapterInfoOk)
            {
                int totalDownloadableChapterCount = await helper.GetDownloadInfo();

                if (totalDownloadableChapterCount != -1)
                {

                    Args.Status = WorkStatus.SUCCESS;
                    result.IsSuccess = true;
                }
            }

        }

    }


}
