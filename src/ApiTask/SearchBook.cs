/*
 * Runs one book search as a pooled work item, requesting a page of up to 64 results for the key
 * and storing them with the reported total in the work's result. When a list of "RpID_BookId" keys
 * is supplied, books matching those keys are dropped from the page before it is wrapped in an
 * ObservableCollection.
 */
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class SearchBook : Work
    {
        protected String Key { get; set; }

        protected List<String> RpBookIds { get; set; }

        protected int PageIndex { get; set; }

        protected override void ConstructArgs()
        {
            this.Args = new WorkEventArgs();
            // Result stays null when the request fails, so callers must check it before reading.
            this.Args.Result = null;
        }

        public SearchBook(String key, int pageindex)
        {
            this.PageIndex = pageindex;
            this.Key = key;
            this.RpBookIds = null;
        }

        public SearchBook(String key, int pageindex, List<String> rpBookIds)
        {
            this.PageIndex = pageindex;
            this.Key = key;
            this.RpBookIds = rpBookIds;
        }

        public override async Task Execute()
        {

            SearchBooklistResult result = new SearchBooklistResult();

            HttpRes res = await ApiPool.Instance.SearchBook(Key, "default", PageIndex, 64, "", "", "", "", "", "", "", "", "");

            if (res.IsOk)
            {
                ICollection<BookItem> booklist = res.ToArray<BookItem>("data.entry");

                string totalCount = res["data.totalcount"];

                if (this.RpBookIds != null)
                {
                    Dictionary<string, BookItem> dict = new Dictionary<string, BookItem>();

                    foreach (var bookitem in booklist)
                    {
                        // Keys join RpID and BookId, e.g. 3 and 1024 give "3_1024"; a repeated
                        // pair within one page makes Add throw.
                        dict.Add(bookitem.RpID + "_" + bookitem.BookId, bookitem);
                    }

                    foreach (var str in RpBookIds)
                    {
                        // Remove ignores keys that are not in this page.
                        dict.Remove(str);
                    }

                    booklist = dict.Values;
                }

                // totalCount is the server's overall count, not the size of the possibly filtered
                // list.
                result.totalCount = totalCount;
                result.booklist = new ObservableCollection<BookItem>(booklist);

                this.Args.Result = result;
            }

        }

    }

    public class SearchBooklistResult
    {
        public string totalCount { get; set; }
        public ICollection<BookItem> booklist { get; set; }
    }

}
