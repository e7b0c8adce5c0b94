/*
 * Buys ChapterNum chapters identified with ChapterId through orderMultiChapterNew and reports an
 * OrderResult on Args.Result. The steps match the all-chapter order: an error code gives a
 * message, a non-positive paid price gives the SID_Order_PoorForAnyChapter message, and success
 * stores the Order with its data.entry chapters as SucceedInfo, then saves those chapters as
 * ordered for the current SDID.
 */
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Service.Database;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class OrderMultiChapter : OrderBase
    {
        protected int ChapterId { get; set; }

        protected int ChapterNum { get; set; }

        public OrderMultiChapter(int rpId, int bookId, int chapterId, int chapterNum)
            : base(rpId, bookId)
        {
            ChapterId = chapterId;
            ChapterNum = chapterNum;
        }

        public async override Task Execute()
        {
            OrderResult ret = new OrderResult();
            // Set before the await, so the caller sees an OrderResult even on early return.
            Args.Result = ret;
            var result = await ApiPool.Instance.orderMultiChapterNew(RpId, BookId, ChapterId, ChapterNum);
            if (!result.IsOk)
            {
                ret.Succeed = false;
                ret.FailedInfo = HttpError.GetErrorInfo(result.ReturnCode);
                return;
            }

            Order order = new Order();
            result.CopyTo("data", order);

            // Zero or a negative price is treated as no chapter bought.
            if (order.PaidPrice <= 0)
            {
                ret.Succeed = false;
                ret.FailedInfo = StringHelper.GetStringByID("SID_Order_PoorForAnyChapter");

                return;
            }
            order.Chpaters = result.ToArray<OrderChapter>("data.entry");

            ret.Succeed = true;
            ret.SucceedInfo = order;

            // Saved only after the result is marked successful; failure paths save nothing.
            DBService.SaveIsOrderedUserChapter(ApiPoolData.Instance.SDID, RpId, BookId, order.Chpaters);
        }
    }
}
