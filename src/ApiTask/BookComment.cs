/*
 * Fetches one book's rating info as a pool work item. PreExecute must run first so that
 * ConstructArgs creates Args, and then Execute fills a BookRate from the reply's data field.
 */
using Com.ZalnoVel.Service.ThreadPool;
using System;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    public sealed class BookComment : Work
    {
        private int RpId;
        private int BookId;

        public BookComment(int rd, int bd)
        {
            this.RpId = rd;
            this.BookId = bd;
        }
        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public override async Task Execute()
        {
            var hr = await ApiPool.Instance.CommentGetBookRateInfo(
                (uint)this.RpId, (uint)this.BookId);
            // A reply that is not ok leaves Result null, so Ended listeners must check for null.
            if (hr.IsOk)
            {
                var d = new BookRate();
                hr.CopyTo("data", d);
                Args.Result = d;
            }
        }
    }
}
