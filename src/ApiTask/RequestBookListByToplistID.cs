/*
 * Loads one page of books from a top list identified by a string ID. Execute fills the same
 * display fields as the category list, except that TB3 holds the item's category name instead of a
 * status text. Unlike RequestBookChapter, the constructor does not call ConstructArgs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class RequestBookListByToplistID : Work
    {
        private string topListID;
        private string pageIndex;
        private string pageSize;

        /// <summary>
        /// The uint page index and size are turned into decimal strings here, because the top-list
        /// API call takes strings; for example, 2 becomes "2".
        /// </summary>
        public RequestBookListByToplistID(string TLID, uint PI, uint PZ)
        {
            topListID = TLID;
            pageIndex = PI.ToString();
            pageSize = PZ.ToString();
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public async override Task Execute()
        {

            HttpRes resp = await ApiPool.Instance.ToplistGetBookList(topListID, pageIndex, pageSize);
            if (resp.IsOk)
            {
                RequestBooklistResult booklistResult = new RequestBooklistResult();
                booklistResult.totalCount = resp["data.totalcount"];
                booklistResult.booklist = resp.ToArray<BookItem>("data.entry");
                foreach(BookItem item in booklistResult.booklist){
                    item.ImageUrl = item.CoverImageURL;
                    item.TB1 = item.Name;
                    item.TB2 = item.AuthorName;
                    item.TB3=item.ClcategoryName;
                }
                // Args.Result is assigned only for an OK response.
                Args.Result = booklistResult;
            }
        }
    }
}
