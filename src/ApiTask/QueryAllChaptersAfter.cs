/*
 * Asks the server for the chapters after a given chapter of a book and returns them as an Order.
 * Execute first puts an OrderResult in Args.Result, then calls the API with RpId, BookId and
 * ChapterId. On failure it stores the error text mapped from the return code. On success it copies
 * the "data" object into an Order and reads the "data.entry" array as its chapter list.
 */
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;

namespace Com.ZalnoVel.Service.ApiTask
{
    ///<summary>
    /// QueryAllChaptersAfter 
    ///</summary>
    public class QueryAllChaptersAfter : QueryBase
    {
        #region <  Properties  >

        protected int ChapterId { get; set; }

        #endregion

        #region <  Constructor  >

        /// <summary>
        /// 构造函数
        /// </summary>
        public QueryAllChaptersAfter(int rpId, int bookId, int chapterId)

            : base(rpId, bookId)
        {
            this.ChapterId = chapterId;
        }

        #endregion

        #region <  Methods  >

        /// <summary>
        /// 执行此Work
        /// </summary>
        /// <returns></returns>
        public async override Task Execute()
        {
            OrderResult model = new OrderResult();
            // The result object is attached before the request, so callers find an OrderResult
            // even when the call fails.
            Args.Result = model;

            // 获取后续章节列表，不包含已下载的
            HttpRes res = await ApiPool.Instance.OrderGetUnpaidChapterInfoNew(this.RpId, this.BookId, this.ChapterId);

            if (!res.IsOk)
            {
                model.Succeed = false;
                model.FailedInfo = HttpError.GetErrorInfo(res.ReturnCode);

                return;
            }

            Order order = new Order();
            res.CopyTo("data", order);
            // Chpaters is assigned after CopyTo, so the array read from data.entry is what the
            // Order carries.
            order.Chpaters = res.ToArray<OrderChapter>("data.entry");

            // ******************* 返回最终操作结果 ************************
            model.Succeed = true;
            model.SucceedInfo = order;
        }

        #endregion
    }
}
