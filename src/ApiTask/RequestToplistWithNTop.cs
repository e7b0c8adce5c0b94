/*
 * Fetches the top lists, each with up to a requested number of books, and prepares each list for
 * display. Each list gets a caption, its books, a cover URL built from its first book and a text
 * of up to three book names. The lists are read from the first entry of the response, and each
 * list's books are read back from the same response by its index.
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
    public class RequestToplistWithNTop : Work
    {
        private string bookSize;

        public RequestToplistWithNTop(int size)
        {
            bookSize = size.ToString();
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public override async Task Execute()
        {
            HttpRes res = await ApiPool.Instance.ToplistGetTopListWithNTop(bookSize);
            if (res.IsOk)
            {
                // Only entry[0] is read; any further entries in the response are ignored.
                ICollection<ToplistWithNTopItem> firstLevel = res.ToArray<ToplistWithNTopItem>("data.entry[0].lists");
                for (int i=0; i < firstLevel.Count; i++) {
                    ToplistWithNTopItem item = firstLevel.ElementAt(i);
                    item.TB1   = item.ToplistName;
                    item.Books = res.ToArray<BookInList>("data.entry[0].lists["+i+"].books");
                    if (item.Books.Count > 0)
                    {
                        BookInList firstBook = item.Books.ElementAt(0);
                        int bookId = firstBook.BookId;
                        string paddedBookId = bookId.ToString();
                        // Pads the ID to seven digits and splits it into four digits and the rest,
                        // e.g. 987 becomes 0000987 and gives /0000/987/.
                        while(paddedBookId.Length<7)
                            paddedBookId = "0" + paddedBookId;
                        item.ImageUrl="http://img1.covers.example/"+firstBook.RpID+"/"+paddedBookId.Substring(0,4)+"/"+paddedBookId.Substring(4,paddedBookId.Length-4)+"/cover.jpg";

                        string txt = "";
                        // TB2 gets one newline-terminated name per book, for at most three books.
                        for(int j=0;j<3 && j < item.Books.Count;j++)
                        {
                            txt += item.Books.ElementAt(j).BookName+"\n";
                        }
                        item.TB2 = txt;
                    }
                }
                this.Args.Result = firstLevel;
            }
        }
    }
}
