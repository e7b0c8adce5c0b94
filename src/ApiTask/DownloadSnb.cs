/*
 * Downloads one chapter's SNB file and records it. Execute first makes sure the chapter has a
 * download URL, fetching and saving it through the API and database when needed. It then downloads
 * the file and retries up to three times. After a download, it marks the chapter as downloaded,
 * bumps the local chapter count and tells StateManager the result. Every failure reports false to
 * StateManager and returns early. In that case the result's IsSuccess stays at the false value set
 * in ConstructArgs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using SnbDecodeWinRT;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class DownloadSnb : Work
    {
        /// <summary>
        /// Protected so DownloadSnbEx can read the chapter in its PreExecute; Execute later
        /// replaces it with a fresh copy from the database.
        /// </summary>
        protected Chapter _chapter = null;
        protected int _fileType = 1;
        /// <summary>
        /// Created in ConstructArgs; Execute writes into it without a null check, so ConstructArgs
        /// must have run first.
        /// </summary>
        private ChapterDownloadResult result = null;

        public DownloadSnb(Chapter ch, int filetype)
        {
            _chapter = ch;
            _fileType = filetype;
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            result = new ChapterDownloadResult();
            result.IsSuccess = false;
            Args.Result = result;
        }

        public override async Task Execute()
        {
            result.BookId = _chapter.BookId;
            result.ChapterID = _chapter.ChapterID;
            result.RpID = _chapter.RpID;

            // First, retry steps
            int retryTimes = 3;
            bool step1and2Success = false;
            do
            {
                // First, get the download urls. They are fetched when the url is empty or when retrying.
                if (string.IsNullOrEmpty(_chapter.DownURL) || retryTimes < 3)
                {
                    HttpRes res = null;
                    res = await ApiPool.Instance.GetSNBDownURLs(_chapter.RpID, _chapter.BookId, _chapter.ChapterID.ToString(), _fileType);
                    if (!res.IsOk)
                    {
                        NotifyUI(false);
                        return;
                    }
                    var urls = res.ToArray<ChapterDownloadInfo>("data.entry");
                    // A failed request or save ends the task immediately rather than using up
                    // another retry.
                    if (!DBService.SaveBookChapterUrls(ApiPoolData.Instance.SDID, _chapter.RpID, _chapter.BookId, urls, false))
                    {
                        NotifyUI(false);
                        return;
                    }
                    // Reloads the chapter so that DownURL and SNBPath reflect the URLs just saved.
                    _chapter = DBService.FetchChapterByBizPK(_chapter.RpID, _chapter.BookId, _chapter.ChapterID);
                }

                // Then, download the files from urls
                bool isDownloaded = await ApiPool.Instance.DownloadRemoteFile(_chapter.DownURL, GlobleData.SNBStorageFolder, _chapter.SNBPath);
                step1and2Success = isDownloaded;
                --retryTimes;
            } while (!step1and2Success && retryTimes > 0);
            if (!step1and2Success)
            {
                NotifyUI(false);
                return;
            }

            // Status 1 marks the chapter as downloaded in the database.
            if (!await DBService.UpdateChapterDownloadStatus(_chapter.RpID, _chapter.BookId, _chapter.ChapterID, 1))
            {
                NotifyUI(false);
                return;
            }
            int chapterCount, localChapterCount, chapterCountHasTried;
            bool isLocalChapterCountThere = StateManager.Instance.GetChapterCountInfo(_chapter.RpID, _chapter.BookId, out chapterCount, out localChapterCount, out chapterCountHasTried);
            // Counts the chapter just downloaded. For example, 10 chapters with 4 local become 5
            // local, and 10 − 5 = 5 remaining is saved below.
            localChapterCount++;
            NotifyUI(true);

            // Counts are saved only when StateManager already had them for this book.
            if (isLocalChapterCountThere)
            {
                DBService.SaveBookChapterCountInfo(_chapter.RpID, _chapter.BookId, ApiPoolData.Instance.UserID, localChapterCount, chapterCount - localChapterCount);
            }

            result.IsSuccess = true;
        }

        private void NotifyUI(bool isSuccess)
        {
            StateManager.Instance.OnChapterDownloadEnded(_chapter.RpID, _chapter.BookId, _chapter.ChapterID, isSuccess);
        }
    }
}
