/*
 * Posts a comment on a book as a pool work item. It sends both ids, the type, poster id, title,
 * content and rate, changing nothing but the casts of the ids.
 */
using Com.ZalnoVel.Service.ThreadPool;
using System;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    public sealed class BookCommentPost : Work
    {
        private int RpId;
        private int BookId;
        private int CType;
        private string PosterID;
        private string CTitle;
        private string CContent;
        private string CRate;

        public BookCommentPost(int rd, int bd, int tp, string pid, string title, string content,
            string rate)
        {
            this.RpId = rd;
            this.BookId = bd;
            this.CType = tp;
            this.PosterID = pid;
            this.CTitle = title;
            this.CContent = content;
            this.CRate = rate;
        }
        protected override void ConstructArgs() 
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public override async Task Execute()
        {
            var hr = await ApiPool.Instance.CommentPost(
                (uint)this.RpId, (uint)this.BookId, this.CType,
                this.PosterID, this.CTitle, this.CContent,
                this.CRate
                );
            // Result becomes boxed true on an ok reply and otherwise stays the null set by
            // ConstructArgs, so listeners test it against null rather than reading false.
            if (hr.IsOk) Args.Result = hr.IsOk;
        }
    }
}
