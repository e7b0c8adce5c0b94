/*
 * Fetches the tips list and stores its data.entry array as a collection of Activity items in
 * Args.Result when the response is ok; otherwise the result stays null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Model.Persistent;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class RequestTips : Work
    {
        public RequestTips()
        { 
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }


        public override async Task Execute()
        {            
            // There are no parameters, so every instance makes the same request.
            HttpRes res = await ApiPool.Instance.TipsGetList();
            if (res.IsOk)
            {
                ICollection<Activity> ls = res.ToArray<Activity>("data.entry");
                this.Args.Result = ls;
            }
        }
    }
}
