/*
 * Extends the chapter SNB download with a preparation step. Before the inherited Execute runs, it
 * fetches the content download keys for the chapter and stores them for the current SDID. It
 * reports false when the request fails or the keys cannot be saved.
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
    public class DownloadSnbEx : DownloadSnb
    {
        public DownloadSnbEx(Chapter ch, int fileType) : base(ch, fileType)
        {

        }
        public override async Task<bool> PreExecute()
        {
            // The base result is awaited but not checked; only the key request and save decide the
            // return value.
            await base.PreExecute();
            HttpRes res = null;
            res = await ApiPool.Instance.BookGetContentDownKeys(_chapter.RpID, _chapter.BookId, _chapter.ChapterID.ToString(), _fileType);
            if (!res.IsOk)
                return false;
            
            var infos = res.ToArray<ChapterDownloadInfo>("data.entry");
            return DBService.SaveUserChapterDownKeys(ApiPoolData.Instance.SDID, _chapter.RpID, _chapter.BookId, infos);
        }
    }
    
}
