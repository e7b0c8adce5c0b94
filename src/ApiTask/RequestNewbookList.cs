/*
 * Fetches one page of the newest books, choosing the public or the author list by type, and stores
 * the entries in Args.Result when the response is ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.Persistent;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class RequestNewbookList :  Work
    {
        private int p_no;
        private int p_size;
        private int listType;

        /// <summary>
        /// Type 0 selects the public list and type 1 the author list; pageNum and pageSize are
        /// passed through unchanged.
        /// </summary>
        public RequestNewbookList(int pageNum, int pageSize, int type)
        {
            p_no = pageNum;
            p_size = pageSize;
            listType = type;
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public override async Task Execute()
        {
            HttpRes res = null;
            if (listType == 0)
            {
                res = await ApiPool.Instance.GetNewestPulicBookList(p_no, p_size);
            }
            else if (listType == 1)
            {
                res = await ApiPool.Instance.GetNewestAuthorBookList(p_no, p_size);
            }
            
            if (res.IsOk)
            {
                // When the response is not ok, the result stays null.
                ICollection<BookItem> ls = res.ToArray<BookItem>("data.entry");
                this.Args.Result = ls;
            }
        }
    }
}
