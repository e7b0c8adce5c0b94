/*
 * Buys every chapter of one book through the API and reports the outcome as an OrderResult on
 * Args.Result. A failed call or a non-positive paid price ends with Succeed false and a message.
 * Otherwise the parsed order and its chapter entries become SucceedInfo and are saved locally
 * under the current SDID.
 */
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Common.Util;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class OrderAllChapter : OrderBase
    {
        public OrderAllChapter(int rpId, int bookId)
            : base(rpId, bookId)
        {}

        public async override Task Execute()
        {
            OrderResult ret = new OrderResult();
            // Attached before the awaited call, so every early return still leaves an OrderResult
            // in place of the base "Error" string.
            Args.Result = ret;
            var result = await ApiPool.Instance.OrderAllChapter(RpId, BookId);
            if (!result.IsOk)
            {
                ret.Succeed = false;
                ret.FailedInfo = HttpError.GetErrorInfo(result.ReturnCode);
                return;
            }

            Order order = new Order();
            result.CopyTo("data", order);

            // A paid price of zero or less counts as nothing bought.
            if (order.PaidPrice <= 0)
            {
                ret.Succeed = false;
                ret.FailedInfo = StringHelper.GetStringByID("SID_Order_PoorForAnyChapter");
                return;
            }

            order.Chpaters = result.ToArray<OrderChapter>("data.entry");

            ret.Succeed = true;
            ret.SucceedInfo = order;
            DBService.SaveIsOrderedUserChapter(ApiPoolData.Instance.SDID,RpId, BookId, order.Chpaters);
        }
    }
}
