/*
 * Result shape shared by both book-list tasks: the total count as text and one page of BookItems.
 */
using System.Collections.Generic;
using Com.ZalnoVel.Model.Persistent;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class RequestBooklistResult
    {
        public string totalCount {
            get;
            set;
        }
        public ICollection<BookItem> booklist{
            get;
            set;
        }
    }
}
