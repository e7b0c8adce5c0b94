using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Model.DataBaseModel;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class DownloadCover : Work
    {
        /// <summary>
        /// 构造方法
        /// </summary>
        public DownloadCover(Book book)
        {
            // A null book is refused at construction, so Execute can use Owner without checking
            // it.
            if (book == null)
            {
                throw new System.Exception("下载封面是，书籍信息不能为空或者null");
            }

            this.Owner = book;
        }


        /// <summary>
        /// 请求拥有者，即请求目标对象
        /// </summary>
        protected Book Owner
        {
            get;
            set;
        }

        /// <summary>
        /// 构造Args
        /// </summary>
        protected override void ConstructArgs()
        {
            Args = new Com.ZalnoVel.Service.ThreadPool.WorkEventArgs();
            Args.Result = null;
        }

        public override async Task Execute()
        {

            string localName = CommonUtil.GenCoverFileName(this.Owner.RpID, this.Owner.BookId);
            var ret = await ApiPool.Instance.DownloadRemoteFile(Owner.CoverImageURL, GlobleData.CoverStorageFolder, localName);
            // The cover path is written to the database only when the download succeeded.
            if (ret)
            {
                DBService.UpdateBookCover(Owner.RpID, Owner.BookId, localName);
            
                var coverResult = new CoverDownloadEndResult();
                coverResult.RpID = Owner.RpID;
                coverResult.BookId = Owner.BookId;
                coverResult.CoverLocalPath = localName;
                // Listeners of Ended read this result; if the download or Execute fails, Result
                // is still null as set in ConstructArgs.
                Args.Result = coverResult;
                Args.Status = WorkStatus.SUCCESS;
            }
        }
    }

    /// <summary>
    /// Carries the result of one cover, whether it was downloaded or already on disk.
    /// </summary>
    public class CoverDownloadEndResult
    {
        public int RpID
        {
            get;
            set;
        }

        public int BookId
        {
            get;
            set;
        }

        public string CoverLocalPath
        {
            get;
            set;
        }
    }
}
