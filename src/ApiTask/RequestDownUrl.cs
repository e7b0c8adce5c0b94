/*
 * Requests download URLs for the given chapters of a book and saves them through DBService under
 * the current SDID. Success is reported only when both the request and the save succeed. The
 * constructor calls ConstructArgs, so Args starts as FAILURE with no result, and Execute changes
 * it only on that path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Service.Database;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class RequestDownUrl : Work
    {
        private int RpId { get; set; }
        private int BookId { get; set; }
        private int FileType { get; set; }
        private string ChapterIds { get; set; }

        public RequestDownUrl(int rpid, int bookid, string chapterids, int type)
        {
            RpId = rpid;
            BookId = bookid;
            ChapterIds = chapterids;
            FileType = type;
            ConstructArgs();
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Status = WorkStatus.FAILURE;
            Args.Result = null;
        }

        public override async Task Execute()
        {
            HttpRes res = await ApiPool.Instance.GetSNBDownURLs(RpId, BookId, ChapterIds, FileType);
            if(res.IsOk)
            {
                ICollection<ChapterDownloadInfo> ls = res.ToArray<ChapterDownloadInfo>("data.entry");
                // The saved list is also returned as the result; if saving fails, the status stays
                // FAILURE and the list is dropped.
                bool ok = DBService.SaveBookChapterUrls(ApiPoolData.Instance.SDID,this.RpId,this.BookId,ls,false);

                if(ok)
                {
                    Args.Status = WorkStatus.SUCCESS;
                    this.Args.Result = ls;
                }
            }
        }
    }
}
