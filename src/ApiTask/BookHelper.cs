/*
 * Fetches a book's chapter list, its VIP chapter purchase states and its chapter download
 * addresses from the API, and saves each result through DBService. Each public method calls
 * ApiPool and checks IsOk. It then passes the "data" field through GetDecompressData (base64, then
 * zlib, then UTF-8 text), parses the JSON and persists it. The default-user download path is the
 * exception: it reads "data.entry" straight from the response. On failure the book is removed from
 * StateManager, though some paths do this only in batch mode (Independence false).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Model.Persistent;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Model.DataBaseModel;

namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// 书相关请求帮助类
    /// </summary>
    class BookHelper
    {
        /// <summary>
        /// The identifiers are fixed for the helper's lifetime and serve as both the API request
        /// keys and the StateManager registration keys.
        /// </summary>
        public BookHelper(int rpId, int bookId, string userId, int fileType, bool independence)
        {
            RpId = rpId;
            BookId = bookId;
            UserId = userId;
            FileType = fileType;
            Independence = independence;
        }

        protected int RpId { get; set; }
        protected int BookId { get; set; }
        protected string UserId { get; set; }
        protected int FileType { get; set; }

        /// <summary>
        /// 操作单本书时为true，批量操作时为false
        /// </summary>
        protected bool Independence { get; set; }

        /// <summary>
        /// 获取下载章节信息（包含路径）
        /// </summary>
        /// <returns></returns>
        public async Task<int> GetDownloadInfo()
        {
            HttpRes res = null;
            
            // A default user only gets addresses for the chapters the database lists as free;
            // other users request full download info and ask for old resources to be deleted.
            if (ApiPoolData.Instance.IsDefaultUser)
            {
                var cfCids = DBService.BookFreeChapterIds(RpId, BookId);
                res = await ApiPool.Instance.GetSNBDownURLs(RpId, BookId, cfCids, FileType);
            }
            else
            {
                bool deleteOldResource = true;
                res = await ApiPool.Instance.BookGetDownloadInfo(RpId, BookId, FileType, deleteOldResource);
            }

            // -1 marks failure so it can't be confused with a count of 0; only batch mode
            // unregisters the book here.
            if (!res.IsOk)
            {
                if (!Independence)
                    StateManager.Instance.Unregister(RpId, BookId);
                return -1;
            }

            ICollection<ChapterDownloadInfo> downloadInfo = null;
            if (ApiPoolData.Instance.IsDefaultUser)
            {
                // This response is not compressed, so the entries are read directly from the JSON
                // path "data.entry".
                downloadInfo = res.ToArray<ChapterDownloadInfo>("data.entry");
            }
            else
            {
                var raw = res["data"];
                // For non-default users the payload arrives as compressed base64 text.
                var rep = await GetDecompressData(raw, true);
                // An empty or missing payload decompresses to an empty string and is treated as a
                // failed request.
                if (string.IsNullOrEmpty(rep))
                {
                    if (!Independence)
                        StateManager.Instance.Unregister(RpId, BookId);
                    return -1;
                }
                downloadInfo = JsonUtils.ToArray<ChapterDownloadInfo>(rep, "downloadchapterinfo");
            }

            //保存章节下载地址至持久层
            DBService.SaveBookChapterUrls(ApiPoolData.Instance.SDID, RpId, BookId, downloadInfo, !ApiPoolData.Instance.IsDefaultUser);

            // The count of parsed chapter entries is also the number of chapters whose addresses
            // were just saved.
            return downloadInfo.Count;
        }

        /// <summary>
        /// 获取书章节信息
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetChapterInfo()
        {
            bool deleteOldResource = true;
            var res = await ApiPool.Instance.BookGetAllChapterInfo(RpId, BookId, deleteOldResource);
            // Unlike GetDownloadInfo, a failed request unregisters the book in both single and
            // batch mode.
            if (!res.IsOk)
            {
                StateManager.Instance.Unregister(RpId, BookId);
                return false;
            }
            
            var raw = res["data"];
            var rep = await GetDecompressData(raw, true);
            if (string.IsNullOrEmpty(rep))
            {
                StateManager.Instance.Unregister(RpId, BookId);
                return false;
            }

            // Chapter records sit under the "entry" key of the decompressed JSON.
            var chapters = JsonUtils.ToArray<Chapter>(rep, "entry");
            // For a reserved book nothing is written to the chapter tables, and both modes return
            // false.
            if (DBService.IsReservedBook(RpId, BookId))
            {
                //书已被删除时数量设置为章节信息的数量，使得已下载的章节信息的进度能更新至100%
                if (!Independence)
                {
                    // Passing chapters.Count as both counts lets StateManager report this book's
                    // sync as complete before it is ended and unregistered.
                    StateManager.Instance.OnBookChapterInfoSyncEnded(RpId, BookId, chapters.Count, chapters.Count, true);
                    StateManager.Instance.OnBookSyncEnded(RpId, BookId);
                    StateManager.Instance.Unregister(RpId, BookId);
                }
                return false;
            }            

            int oldChapterCount = 0;

            // The previous chapter count comes back through the out parameter so the user's book
            // record can be updated against both old and new totals.
            var saved = DBService.UpdateBoookChapterCount(RpId, BookId, chapters.Count, out oldChapterCount);
            DBService.UpdateUserBookChapterInfo(UserId, RpId, BookId, chapters.Count, oldChapterCount);
            // Because of the short-circuit, chapters are not saved at all when the count update
            // failed.
            saved = saved && DBService.UpdateBookChapters(ApiPoolData.Instance.SDID, RpId, BookId, chapters);

            // Single-book mode never touches StateManager after a successful request.
            if (Independence)
                return saved;

            if (!saved)
            {
                StateManager.Instance.Unregister(RpId, BookId);
                return false;
            }

            // If StateManager rejects the new chapter count the book is unregistered, but the
            // method still returns true because the data was saved.
            var ok = StateManager.Instance.Update(RpId, BookId, chapters.Count);
            if (!ok)
            {
                StateManager.Instance.Unregister(RpId, BookId);
            }

            return saved;
        }

        /// <summary>
        /// 获取书VIP章节信息
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetVipChapterInfo()
        {
            bool deleteOldResource = true;
            
            // The request passes SDID along with the fixed arguments 1 and 10000.
            var res = await ApiPool.Instance.BookGetVipchapterInfo(ApiPoolData.Instance.SDID, RpId, BookId, 1, 10000, deleteOldResource);
            if (!res.IsOk)
            {
                // Every failure in this method unregisters the book, whatever the mode.
                StateManager.Instance.Unregister(RpId, BookId);
                return false;
            }

            var raw = res["data"];
            var rep = await GetDecompressData(raw, true);
            if (string.IsNullOrEmpty(rep))
            {
                StateManager.Instance.Unregister(RpId, BookId);
                return false;
            }

            var vipChapterInfos = JsonUtils.ToArray<UserVipChapterInfo>(rep, "vipchapterinfolist");

            ICollection<OrderChapter> orderChapters = new List<OrderChapter>();
            foreach (var i in vipChapterInfos)
            {
                var chapter = new OrderChapter();
                chapter.ChapterId = i.ChapterId;
                // The server flag is mapped inversely. A chapter the server marks Orderd is stored
                // as Default, and any other value is stored as Orderd.
                chapter.IsOrdered = i.IsOrdered == (int)ChapterOrderStatus.Orderd ? (int)ChapterOrderStatus.Default : (int)ChapterOrderStatus.Orderd;
                chapter.Price = i.Price;
                // Every VIP chapter is stored with ChapterStatus.Show, whatever its purchase
                // state.
                chapter.Status = (int)ChapterStatus.Show; //标识章节是否显示　1:vip章节未购买; 0:已购买或者普通章节

                orderChapters.Add(chapter);
            }

            // The method's result is simply whether the database save succeeded.
            return DBService.SaveIsOrderedUserChapter(ApiPoolData.Instance.SDID, RpId, BookId, orderChapters);
        }

        /// <summary>
        /// 使用huffman+ZLib解压数据
        /// </summary>
        /// <param name="raw"></param>
        /// <param name="isCompressed"></param>
        /// <returns>解压后的数据</returns>
        private async Task<string> GetDecompressData(string raw, bool isCompressed)
        {
            // Text that is empty, or not marked compressed, is returned unchanged; every caller
            // here passes true.
            var data = raw;
            if (isCompressed && !string.IsNullOrEmpty(data))
            {
                // Text that is not valid base64 makes Convert.FromBase64String throw a
                // FormatException, which reaches the awaiting caller.
                var bytes = Convert.FromBase64String(data);
                // The decoded bytes are wrapped as a stream so the Ionic zlib reader can inflate
                // them.
                using (var stream = new Ionic.Zlib.ZlibStream(bytes.AsBuffer().AsStream(), Ionic.Zlib.CompressionMode.Decompress))
                {
                    using (var bufferStream = new MemoryStream())
                    {
                        await stream.CopyToAsync(bufferStream);
                        bytes = bufferStream.ToArray();
                        // The inflated bytes are decoded as UTF-8 JSON text.
                        data = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                        bufferStream.Dispose();
                    }
                    stream.Dispose();
                }
            }
            return data;
        }
    }
}
