/*
 * Loads one page of a book's comments as a pool work item. After PreExecute sets Args with a null
 * Result, Execute sends both ids, the page index and the page size. On an ok reply it stores a
 * CommentListInBook holding the total count and that page's comments.
 */
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Linq;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    public sealed class BookCommentList : Work
    {
        private int RpId;
        private int BookId;
        private int PageIndex;
        private int PageSize;

        public BookCommentList(int rd, int bd, int pi, int ps)
        {
            this.RpId = rd;
            this.BookId = bd;
            this.PageIndex = pi;
            this.PageSize = ps;
        }
        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public override async Task Execute()
        {
            // Unchecked casts turn a negative int such as -1 into 4294967295.
            var hr = await ApiPool.Instance.CommentGetListByBook(
                (uint)this.RpId, (uint)this.BookId, (uint)this.PageIndex, (uint)this.PageSize);
            if (hr.IsOk)
            {
                var d = new CommentListInBook();
                // int.Parse throws on a missing or non-numeric count.
                d.TotalCount = int.Parse(hr["data.totalcount"]);

                var Arr = hr.ToArray<Comment>("data.entry");
                d.Comments = new ObservableCollection<Comment>();
                foreach (var i in Arr) d.Comments.Add(i);

                Args.Result = d;
            }
        }
    }
}
