/*
 * Runs shelf tasks as Work items. AddShelf checks the local database for the current user's copy
 * of a book, otherwise calls the shelf-add API, and reports the outcome as a ShelfResult in
 * Args.Result. CollateShelf, when the network flag is set, queues one DeleteBook work per locally
 * deleted book. MergeShelf builds an AddShelf for each book of the default user, hands them to the
 * thread pool and waits for each one's Ended event. It removes the default user's books only when
 * every add counts as merged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using System.Linq;


namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// Outcome of a shelf task. AddShelf fills FailedInfo only when Succeed is false.
    /// </summary>
    public class ShelfResult
    {
        public bool Succeed { get; set; }

        public string FailedInfo { get; set; }

        public object SucceedInfo { get; set; }
    }
    ///<summary>
    /// 添加书架
    ///</summary>
    public class AddShelf : Work
    {
        #region <  Construct Args  >

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            // The string "Error" is the result only until Execute runs. Execute replaces it with a
            // ShelfResult before any early return.
            Args.Result = "Error";
        }

        #endregion

        #region <  Properties  >

        protected int RpId { get; set; }

        /// <summary>
        /// 书籍ID
        /// </summary>
        protected int BookId { get; set; }

        protected string SDID { get; set; }
        #endregion

        #region <  Constructor  >

        /// <summary>
        /// 构造函数
        /// </summary>
        public AddShelf(string sdId, int rpId, int bookId)

        {
            this.SDID = sdId;
            this.RpId = rpId;
            this.BookId = bookId;
        }

        #endregion

        #region <  Methods  >

        /// <summary>
        /// 加载
        /// </summary>
        public async override Task Execute()
        {
            ShelfResult model = new ShelfResult();
            Args.Result = model;
            // The local check comes before any network call, so a book already on the shelf of
            // ApiPoolData.Instance.UserID gives Succeed false without contacting the server.
            if (CheckExist())
            {
                //已经存在了。
                model.Succeed = false;
                model.FailedInfo = StringHelper.GetStringByID("SID_Order_BookAlreadyExist");
                return;
            }
            // 添加书架
            HttpRes res = await ApiPool.Instance.ShelfAdd(SDID, this.RpId, this.BookId);

            // Succeed becomes true only for an IsOk response. Otherwise FailedInfo gets the text
            // mapped from res.ReturnCode.
            if (!res.IsOk)
            {
                model.Succeed = false;
                model.FailedInfo = HttpError.GetErrorInfo(res.ReturnCode);

                return;
            }
            else
            {
                model.Succeed = true;
            }
        }

        /// <summary>
        /// True when DBService finds a UserBook row for the current user, RpId and BookId.
        /// </summary>
        private bool CheckExist()
        {
            UserBook userbook = DBService.UserUBook(ApiPoolData.Instance.UserID, RpId, BookId);
            return (userbook != null);
        }

        #endregion

    }

    ///<summary>
    ///书架同步
    ///</summary>
    public class CollateShelf : Work
    {

        public CollateShelf(string userId, string sdid)
        {
            UserId = userId;
            Sdid = sdid;
        }

        protected string UserId { get; set; }


        protected string Sdid { get; set; }

        protected override void ConstructArgs()
        {
        }

        public async override Task Execute()
        {
            // With the flag off nothing is queued, and the deleted books stay in the database for
            // a later run.
            if (GlobleData.isNetworkOK)
            {
                ICollection<Book> deletedBooks = DBService.UserBooksOnlyDeleted(UserId, false);
                // 真正从服务器删除已经被删除的
                IList<Work> works = new List<Work>();
                // Each deleted book becomes its own DeleteBook work, and the whole batch goes to
                // the thread pool in one call.
                foreach (Book book in deletedBooks)
                {
                    works.Add(new DeleteBook(UserId, Sdid, book.RpID, book.BookId));
                }
                ThreadPoolUtils.CollateShelf(works);
            }
        }
    }

    /// <summary>
    /// 合并
    /// </summary>
    public class MergeShelf : Work
    {
        protected override async void ConstructArgs()
        {
            this.Args = new WorkEventArgs();
            this.Args.Result = null;
        }
        public MergeShelf(string sdId)
        {
            this.SDID = sdId;

        }
        /// <summary>
        /// 升级前的设备ID
        /// </summary>
        protected string SDID { get; set; }
        /// <summary>
        /// 加载
        /// </summary>
        public async override Task Execute()
        {
            #region <  Construct Args  >

            // Args is created here if missing, so the Status assignment at the end has an object
            // to write to.
            if (this.Args == null)
            {
                this.ConstructArgs();
            }
            #endregion

            //1.获取之前所有下载的本列
            var books = DBService.UserBooks("__Zalnovel_Default__", false).ToList();
            List<Work> list_works = new List<Work>();
            List<Task<bool>> added = new List<Task<bool>>();
            foreach (var book in books)
            {
                // Each default-user book is re-added through AddShelf, which skips books the
                // signed-in user already has; a skipped book counts as merged.
                AddShelf addShelf = new AddShelf(SDID, book.RpID, book.BookId);
                // RunContinuationsAsynchronously keeps the awaiting code from running inline on
                // the thread that raises Ended.
                var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // A book counts as merged when AddShelf reports Succeed, or when the user's row
                // exists anyway, as in the already-exists case. TrySetResult ignores any later
                // Ended for the same work.
                addShelf.Ended += (s, e) => ended.TrySetResult((e.Result as ShelfResult)?.Succeed == true || DBService.UserUBook(ApiPoolData.Instance.UserID, book.RpID, book.BookId) != null);
                added.Add(ended.Task);
                list_works.Add(addShelf);
            }

            // Execute then waits until every queued AddShelf has raised Ended.
            ThreadPoolUtils.MergeShelfWork(list_works);
            // The default user's books are removed only after every add has succeeded; otherwise
            // they stay for the next merge and the merge fails.
            if ((await Task.WhenAll(added)).All(ok => ok))
            {
                //通知，把某一批次ID的书籍，合并到当前UserID的名下，并且删除某一批次ID的记录；
                DBService.RemoveUserBooks("__Zalnovel_Default__", false);
                // Status is set only on this path. With three books where one add fails and no row
                // exists, All is false, so nothing is removed and Status is left unset. With no
                // default-user books, WhenAll yields an empty array, All is true, and the removal
                // still runs.
                this.Args.Status = WorkStatus.SUCCESS;
            }
        }
    }

}
