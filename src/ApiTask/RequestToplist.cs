/*
 * Fetches the list of top lists and stores the data.entry array as Toplist items in Args.Result
 * when the response is ok; otherwise the result stays null.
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
    public class RequestToplist : Work
    {
        public RequestToplist()
        { 
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public override async Task Execute()
        {
            HttpRes res = await ApiPool.Instance.ToplistGetTopList();
            if(res.IsOk)
            {
                // These entries carry only the list data, with no books attached, unlike the
                // variant that includes N top books.
                ICollection<Toplist> ls = res.ToArray<Toplist>("data.entry");
                this.Args.Result = ls;
            }
        }
    }
}
