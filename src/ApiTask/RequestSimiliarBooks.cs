/*
 * Fetches books similar to one book and wraps them, together with that book's ID, in a
 * RequestSimiliarBooksResult that is stored in Args.Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Model.DataBaseModel;

namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// Carries the source book ID alongside the list, so a receiver can match the suggestions to
    /// their book.
    /// </summary>
    public sealed class RequestSimiliarBooksResult{
        public int bookid;
        public ICollection<Book> bookList;
    }
    public sealed class RequestSimiliarBooks : Work
    {
        private int RpId,BookId;

        public RequestSimiliarBooks(int rd, int bd)
        {
            this.RpId = rd;
            this.BookId = bd;
            ConstructArgs();
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public override async Task Execute()
        {
            // The book is identified by its RpId and BookId joined with an underscore, e.g. 3 and
            // 1001 give "3_1001".
            HttpRes res = await ApiPool.Instance.RecommandIntellibookList(this.RpId.ToString() + "_" + this.BookId.ToString(), "1205", 15, 1, 15);
            // The result is set only when the response is ok; otherwise it stays null.
            ICollection<Book> ls = res.ToArray<Book>("data.entry");
            if (res.IsOk)
            {
                RequestSimiliarBooksResult obj = new RequestSimiliarBooksResult();
                obj.bookid = this.BookId;
                obj.bookList = ls;
                this.Args.Result = obj;
            }
        }
    }
}
