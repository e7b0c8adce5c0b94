/*
 * Fetches the first-level categories under one category ID, each with up to a requested number of
 * books, and prepares every entry for display. Execute awaits one API call and reads the
 * data.entry array. It then fills each item's caption, books, subcategories, cover URL and a text
 * of up to three book names by indexing back into the same response. The list goes into
 * Args.Result only when the response is ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Common;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class RequestCategoryWithNTop : Work
    {
        /// <summary>
        /// Both values are kept as strings because the API call takes them as text.
        /// </summary>
        private string bookSize;
        private string cateID;

        public RequestCategoryWithNTop(int size, int cateid)
        {
            bookSize = size.ToString();
            cateID   = cateid.ToString();
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        // 分类
        public override async Task Execute()
        {
            HttpRes res = await ApiPool.Instance.CategoryGetListWithNTop(cateID, bookSize, "3");
            if(res.IsOk)
            {
                //>>一级 分类
                ICollection<CategoryWithNTopItem> firstLevel = res.ToArray<CategoryWithNTopItem>("data.entry");
                for (int i = 0; i < firstLevel.Count; i++) {
                    CategoryWithNTopItem item = firstLevel.ElementAt(i);
                    item.TB1   = item.CategoryName;
                    // Index i ties each item to its own books and subcategories, so the item order
                    // must match the response order.
                    item.Books = res.ToArray<BookInList>("data.entry["+i+"].books");
                    item.Subcates = res.ToArray<Subcategories>("data.entry["+i+"].subcategories"); 

                    if (item.Books.Count > 0)
                    {
                        BookInList firstBook = item.Books.ElementAt(0);
                        int bookId = firstBook.BookId;
                        string paddedBookId = bookId.ToString();
		                // Left-pads the ID to at least seven digits so that the first four and the
		                // rest form two path segments, e.g. 12345 becomes 0012345, giving
		                // /0012/345/.
		                while(paddedBookId.Length<7)
			            {
				             paddedBookId = "0" + paddedBookId;
			            }
                        item.ImageUrl="http://img1.covers.example/"+firstBook.RpID+"/"+paddedBookId.Substring(0,4)+"/"+paddedBookId.Substring(4,paddedBookId.Length-4)+"/cover.jpg";

                        string txt = "";
                        for(int j=0;j<item.Books.Count && j<3;j++)
                        {
                            txt += item.Books.ElementAt(j).BookName + "\n";
                        }
                        item.TB2 = txt;
                    }
                    else
                    {
                        // A category with no books gets a fixed default cover and no TB2 text.
                        item.ImageUrl = "http://img1.covers.example/0/cover.jpg";
                    }
                }
                this.Args.Result = firstLevel;
            }
        }
    }
}
