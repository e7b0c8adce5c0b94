/*
 * Fetches the full category list, which takes no parameters. On success Args.Result is the
 * ICollection<Category> itself rather than a wrapper object, so consumers cast it differently from
 * the other tasks. The constructor does not call ConstructArgs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class RequestCategory : Work
    {

        public RequestCategory()
        {

        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public async override Task Execute()
        {
            HttpRes resp = await ApiPool.Instance.CategoryGetList();
            if (resp.IsOk)
            {
                ICollection<Category> items = resp.ToArray<Category>("data.entry");
                Args.Result = items;
            }
        }
    }
}
