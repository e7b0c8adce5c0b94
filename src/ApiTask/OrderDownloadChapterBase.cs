/*
 * Downloads book chapters in three steps: collect the chapter IDs, request their download URLs and
 * save them to the database, then load the chapters and queue one DownloadSnbEx work per chapter
 * on the thread pool. The base class runs these steps and records the outcome in a DownloadResult
 * stored in Args.Result; subclasses supply only the IDs and the chapter records.
 * OrderDownloadMultiChapter takes explicit IDs, while OrderDownloadWholeBook picks the chapter
 * being read plus every authorized chapter whose DownloadStatus is 0. Execute calls GetChapterIds
 * before GetChapters, and the whole-book subclass depends on that order.
 */
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Net;

namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// 第一步：GetBookChapters
    /// 第二步：DownloadChapterUrls
    /// 第三步：DownloadMultiChapters
    /// </summary>
    public abstract class OrderDownloadChapterBase : Work
    {
        public OrderDownloadChapterBase(string sdid,
            int rpId,
            int bookId,
            int fileType)
        {
            Sdid = sdid;
            RpId = rpId;
            BookId = bookId;
            FileType = fileType;
        }

        /// <summary>
        /// Attached to the Ended event of every DownloadSnbEx created in DownloadChapters, so
        /// subscribers receive one event per chapter download rather than one for this work.
        /// </summary>
        public WorkEventHandler ChapterEXDownloaded { get; set; }

        protected string Sdid
        {
            get;
            set;
        }

        protected int RpId
        {
            get;
            set;
        }

        protected int BookId
        {
            get;
            set;
        }
        /// <summary>
        /// 文件类型 根据这个来判断下载的是snb还是snb2
        /// </summary>
        protected int FileType
        {
            get;
            set;
        }


        /// <summary>
        /// The "Error" placeholder is replaced by a DownloadResult as soon as Execute starts.
        /// </summary>
        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = "Error";
        }

        /// <summary>
        /// 下载所有的章节的Url
        /// </summary>
        private async Task<bool> DownloadUrls(ICollection<int> chapterIds)
        {
            var stringBuider = new StringBuilder();

            foreach (var i in chapterIds)
            {
                stringBuider.Append(i).Append(",");
            }

            // Drops the trailing comma: IDs 3, 7, 9 give "3,7,9," and then "3,7,9". An empty
            // collection would make the length negative, so at least one ID is required; Execute
            // checks this before calling.
            stringBuider.Length = stringBuider.Length - 1;

            var result = await ApiPool.Instance.GetSNBDownURLs(RpId, BookId, stringBuider.ToString(), 0);

            if (result.IsOk == false)
            {
                return false;
            }

            // The entries under data.entry are saved as the chapter URL mapping, and the method
            // returns whatever the database save reports.
            var mapping = result.ToArray<ChapterDownloadInfo>("data.entry");

            return DBService.SaveBookChapterUrls(Sdid, RpId, BookId, mapping, false);
        }


        /// <summary>
        /// 下载真正的SNB/DRM
        /// </summary>
        private bool DownloadChapters(ICollection<Chapter> chapters)
        {
            if (chapters == null || chapters.Count == 0)
            {
                return false;
            }

            var works = new List<Work>();

            foreach (var chapter in chapters)
            {
                var download = new DownloadSnbEx(chapter, FileType);
                download.Ended += ChapterEXDownloaded;
                works.Add(download);
            }

            // Returns true as soon as the works are handed to the pool, so success here means the
            // downloads are queued, not finished.
            ThreadPoolUtils.DownloadPayiedChapter(works);

            return true;
        }

        /// <summary>
        /// 真正的执行,没有锁
        /// </summary>
        public override async Task Execute()
        {
            var result = new DownloadResult();

            result.Succeed = false;

            // The result is attached to Args before any check, so every early return leaves a
            // DownloadResult with Succeed false and a FailedInfo message in Args.Result.
            this.Args.Result = result;

            var chapterIds = GetChapterIds();

            if (chapterIds == null || chapterIds.Count == 0)
            {
                result.Succeed = false;
                result.FailedInfo = StringHelper.GetStringByID("SID_Download_GetChapterFailed");
                return;
            }

            var getDownlaodUrlRes = await DownloadUrls(chapterIds);

            if (getDownlaodUrlRes == false)
            {
                result.Succeed = false;
                result.FailedInfo = StringHelper.GetStringByID("SID_Download_GetDownLoadUrlsFailed");
                return;
            }

            // Chapters are fetched only after the URL save succeeds; an empty list is treated as
            // the same failure as an empty ID list.
            var chapters = GetChapters();

            if (chapters == null || chapters.Count == 0)
            {
                result.Succeed = false;
                result.FailedInfo = StringHelper.GetStringByID("SID_Download_GetChapterFailed");
                return;
            }

            if (DownloadChapters(chapters))
            {
                result.Succeed = true;
            }
        }

        protected abstract ICollection<int> GetChapterIds();


        /// <summary>
        /// 真正要下载的章节列表
        /// </summary>
        /// <returns></returns>
        protected abstract ICollection<Chapter> GetChapters();
    }

    public class OrderDownloadMultiChapter : OrderDownloadChapterBase
    {
        /// <summary>
        /// Holds either a one-element list built from a single ID or the caller's own collection,
        /// kept by reference.
        /// </summary>
        private ICollection<int> chapterIds;

        public OrderDownloadMultiChapter(string sdid,
            int rpId,
            int bookId,
            int fileType,
            int chapter)
            : base(sdid, rpId, bookId, fileType)
        {
            chapterIds = new List<int>();
            chapterIds.Add(chapter);
        }

        public OrderDownloadMultiChapter(string sdid,
            int rpId,
            int bookId,
            int fileType,
            ICollection<int> chapters)
            : base(sdid, rpId, bookId, fileType)
        {
            chapterIds = chapters;
        }

        protected override ICollection<int> GetChapterIds()
        {
            return chapterIds;
        }

        protected override ICollection<Chapter> GetChapters()
        {
            var result = new List<Chapter>();

            foreach (var chapterId in chapterIds)
            {
                // IDs with no stored chapter are skipped, so the result can be shorter than the ID
                // list.
                var chapter = DBService.BookChapter(RpId, BookId, chapterId);

                if (chapter != null)
                {
                    result.Add(chapter);
                }
            }

            return result;
        }
    }

    public class OrderDownloadWholeBook : OrderDownloadChapterBase
    {
        private ICollection<Chapter> chapters;

        /// <summary>
        /// Keyed by ChapterID, so a chapter appears once even when it is both the read chapter and
        /// undownloaded. GetChapterIds fills it, and GetChapters updates and returns its values.
        /// </summary>
        private IDictionary<int, Chapter> needUpdateMapping = new Dictionary<int, Chapter>();
        /// <summary>
        /// datebase->chapterId 必须是datebase里的CHAPTER ID
        /// </summary>
        protected int ReadchapterId
        {
            get;
            set;
        }

        public OrderDownloadWholeBook(string sdid,
            int rpId,
            int bookId,
            int readchapterid,
            int fileType)
            : base(sdid, rpId, bookId, fileType)
        {
            ReadchapterId = readchapterid;
        }

        protected override ICollection<int> GetChapterIds()
        {
            this.chapters = DBService.GetBookChaptersWithAuthorization(Sdid, RpId, BookId);

            // Single throws unless exactly one authorized chapter has ReadchapterId, so the
            // chapter being read must be in that list; it is included whatever its DownloadStatus.
            this.needUpdateMapping[this.ReadchapterId] = chapters.Single(c => c.ChapterID == this.ReadchapterId);

            foreach (var chapter in chapters)
            {
                // Example: with chapters 1 to 5, reading chapter 3, and only chapters 1 and 4 at
                // DownloadStatus 0, the mapping holds IDs 1, 3 and 4.
                if (chapter.DownloadStatus == 0 && chapter.ChapterID != this.ReadchapterId)
                {
                    this.needUpdateMapping[chapter.ChapterID] = chapter;
                }
            }

            return this.needUpdateMapping.Values.Select(ch => ch.ChapterID).ToList();
        }

        protected override ICollection<Chapter> GetChapters()
        {
            // The chapters cached in GetChapterIds were loaded before the URL save, so their
            // DecryptKey and SNBPath are refreshed from this later read. Chapters that are not in
            // the mapping are ignored.
            var chapters = DBService.BookChapters(RpId, BookId);

            //更新DecryptKey
            foreach (var ch in chapters)
            {
                if (needUpdateMapping.ContainsKey(ch.ChapterID))
                {
                    var c = needUpdateMapping[ch.ChapterID];
                    c.DecryptKey = ch.DecryptKey;
                    c.SNBPath = ch.SNBPath;
                }
            }
            return this.needUpdateMapping.Values;
        }
    }
}
