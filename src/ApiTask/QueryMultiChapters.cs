/*
 * Asks the server for details of a chosen set of chapters of one book and returns them as an
 * Order. The constructor joins the chapter IDs into a comma-separated string, and Execute sends
 * that string with RpId and BookId. On failure Execute stores the mapped error text in the
 * OrderResult already placed in Args.Result. On success it fills an Order from "data" and its
 * chapter list from "data.entry".
 */
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;

namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// QueryMultiChapters 
    /// </summary>
    public class QueryMultiChapters : QueryBase
    {
        #region <  Properties  >

        protected int[] Chapters { get; set; }
        protected string ChaptersStr { get; set; }

        #endregion

        #region <  Constructor  >

        /// <summary>
        /// 构造函数
        /// </summary>
        public QueryMultiChapters(int rpId, int bookId, int[] chapters)

            : base(rpId, bookId)
        {
            this.Chapters = chapters;

            // For {12, 15, 20}, ChaptersStr starts null, and null plus 12 gives "12". The loop
            // then appends ",15" and ",20" to make "12,15,20". A null or empty array leaves
            // ChaptersStr null, and it is sent as is.
            if (Chapters != null && Chapters.Length > 0)
            {
                ChaptersStr = ChaptersStr + Chapters[0];
                for (int i = 1; i < Chapters.Length; i++)
                {
                    ChaptersStr = ChaptersStr + "," + Chapters[i];
                }
            }
        }

        #endregion

        #region <  Methods  >

        /// <summary>
        /// 加载
        /// </summary>
        public async override Task Execute()
        {
            OrderResult model = new OrderResult();
            // The result object is attached before the request, so callers find an OrderResult on
            // failure too.
            Args.Result = model;

            // 获取多个章节详情
            HttpRes res = await ApiPool.Instance.OrderGetMultiChapterInfo(this.RpId, this.BookId, this.ChaptersStr);

            if (!res.IsOk)
            {
                model.Succeed = false;
                model.FailedInfo = HttpError.GetErrorInfo(res.ReturnCode);

                return;
            }

            Order order = new Order();
            res.CopyTo("data", order);
            // Assigned after CopyTo, so the chapter array comes from data.entry.
            order.Chpaters = res.ToArray<OrderChapter>("data.entry");

            // ******************* 返回最终操作结果 ************************
            model.Succeed = true;
            model.SucceedInfo = order;
        }

        #endregion
    }
}
