/*
 * Loads one page of books for a category and level, then fills each BookItem's display fields.
 * ImageUrl takes the cover URL, TB1 the name, TB2 the author, and TB3 a localized status text. The
 * total count is kept as a string from "data.totalcount". Args.Result receives the
 * RequestBooklistResult only when the response is OK.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;

namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// Constructor does not call ConstructArgs, unlike RequestBookChapter, so Args is only set up if the
    /// base class does so.
    /// </summary>
    public class RequestBookListByCategoryID : Work
    {
        private int catid;
        private int level;
        private int pageindex;
        private int pagesize;

        public RequestBookListByCategoryID(int c, int l, int pi, int ps)
        {
            catid = c;
            level = l;
            pageindex = pi;
            pagesize = ps;
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public async override Task Execute()
        {

            HttpRes resp = await ApiPool.Instance.CategoryGetBookList(catid, level, pageindex, pagesize);
            if (resp.IsOk)
            {
                RequestBooklistResult booklistResult = new RequestBooklistResult();
                booklistResult.totalCount = resp["data.totalcount"];
                booklistResult.booklist = resp.ToArray<BookItem>("data.entry");
                foreach(BookItem item in booklistResult.booklist){
                    item.ImageUrl=item.CoverImageURL;
                    item.TB1=item.Name;
                    item.TB2 = item.AuthorName;
                    // Only statuses 0 (ended) and 1 (in progress) set TB3. Any other value leaves
                    // TB3 as the item already had it.
                    if (item.BookStatus == 0)
                    {
                        // Called with no arguments, string.Format still parses the localized text
                        // as a format string, so any literal braces in it must be doubled.
                        item.TB3 = string.Format(StringHelper.GetStringByID("SID_BookEnded"));
                    }
                    else if (item.BookStatus == 1)
                    {
                        item.TB3 = string.Format(StringHelper.GetStringByID("SID_BookOnProgress"));
                    }
                }
                Args.Result = booklistResult;
            }
        }
    }
}
