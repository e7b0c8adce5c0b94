/*
 * Deletes one book from the user's shelf as a Work item whose outcome is reported through Args.
 * Offline, it only flags the local UserBook as deleted. Online, it removes the book locally and,
 * if the user is logged in, asks the server to delete it. Args starts as FAILURE carrying a
 * DeleteBookResult, and only a successful server reply switches it to SUCCESS.
 */
using System;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using Windows.Storage;
using Com.ZalnoVel.Common.Util;

namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// 删除书
    /// </summary>
    public class DeleteBook : Work
    {
        /// <summary>
        /// 删除书操作的结果
        /// </summary>
        private DeleteBookResult result;

        public DeleteBook(string userid, string sdid, int rpId, int bookId)
        {
            UserId = userid;
            SDID = sdid;
            RpId = rpId;
            BookId = bookId;

            // The result is built after the ids are assigned so it copies them; later changes to
            // RpId or BookId are not reflected in it.
            this.result = new DeleteBookResult() { BookId = this.BookId, RpId = this.RpId };
        }

        public string UserId { get; set; }

        public string SDID { get; set; }

        /// <summary>
        /// 组织ID
        /// </summary>
        public int RpId { get; set; }

        public int BookId { get; set; }

        /// <summary>
        /// 创建事件参数
        /// </summary>
        protected override void ConstructArgs()
        {
            // FAILURE is the default, so the offline path, the not-logged-in path and a failed
            // server call all report failure.
            Args = new WorkEventArgs();
            Args.Status = WorkStatus.FAILURE;
            Args.Result = result;
        }

        /// <summary>
        /// 执行实际的请求
        /// </summary>
        /// <returns></returns>
        public override async Task Execute()
        {          
            // Offline, the book is only flagged IsDeleted in the local UserBook row; there is no
            // local removal and no server call.
            if (!GlobleData.isNetworkOK)
            {
                //离线抛弃
                var ub = DBService.UserUBook(UserId, RpId, BookId);
                ub.IsDeleted = true;
                DBUtils.Update<UserBook>(ub);
                return;
            }

            // The local removal happens first, so the book stays removed locally even if the
            // server call later fails.
            DBService.RemoveUserBook(UserId, SDID, RpId, BookId);

            if (ApiPoolData.Instance.UserStatus == UserStatus.Logged)
            {
                HttpRes res = await ApiPool.Instance.ShelfDeleteBook((uint)RpId, (uint)BookId);
                if (res.IsOk)
                {
                    // Success is reported only when the user is logged in and the server confirms
                    // the shelf deletion.
                    Args.Status = WorkStatus.SUCCESS;
                }
            }            
        }
    }

    /// <summary>
    /// 删除书操作的结果封装对象
    /// </summary>
    public class DeleteBookResult
    {
        /// <summary>
        /// The ids let listeners of the work's result tell which book the deletion concerned.
        /// </summary>
        public int BookId { get; set; }
        public int RpId { get; set; }
    }
}
