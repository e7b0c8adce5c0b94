/*
 * Fetches a book's unpaid chapter information and wraps it in an OrderResult on Args.Result, with
 * the order fields taken from data and the chapter list from data.entry. Unlike the order tasks,
 * it has no price check and saves nothing locally.
 */
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Model.Persistent;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class QueryAllChapters : QueryBase
    {
        public QueryAllChapters(int rpId, int bookId)
            : base(rpId, bookId)
        {}

        public async override Task Execute()
        {
            OrderResult ret = new OrderResult();
            Args.Result = ret;
            var result = await ApiPool.Instance.OrderGetUnpaidChapterInfo(RpId, BookId);
            // The return code is turned into a readable message by HttpError.
            if (!result.IsOk)
            {
                ret.Succeed = false;
                ret.FailedInfo = HttpError.GetErrorInfo(result.ReturnCode);
                return;
            }

            Order order = new Order();
            result.CopyTo("data", order);

            order.Chpaters = result.ToArray<OrderChapter>("data.entry");

            ret.Succeed = true;
            ret.SucceedInfo = order;
        }
    }
}
