/*
 * Downloads a book's full chapter list in one request, asking the API for a compressed payload.
 * When compressed, the "data" field holds base64 text that decodes to zlib bytes; GetData turns it
 * back into UTF-8 JSON, and Execute reads the "entry" array as Chapter objects. Execute sets
 * Args.Result to a RequestBookChapterResult only when the response is OK and the decoded text is
 * non-empty. Otherwise it stays null, as set in the constructor.
 */
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using Ionic.Zlib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    public sealed class RequestBookChapterResult
    {
        /// <summary>
        /// Echoes the requested BookId so a consumer of Args.Result can match the list to its book.
        /// </summary>
        public int bookId;
        public ICollection<Chapter> chapterList;
    }
    public sealed class RequestBookChapter : Work
    {
        private int RpId;
        private int BookId;

        private bool isCompressed;

        public RequestBookChapter(int rd, int bd)
        {
            RpId = rd;
            BookId = bd;
            isCompressed = true;
            ConstructArgs();
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }
        public async override Task Execute()
        {
            HttpRes resp = await ApiPool.Instance.BookGetAllChapterInfo(RpId, BookId, isCompressed);
            if (resp.IsOk)
            {
                string raw = resp["data"];
                string txt = await GetData(raw, isCompressed);

                // Empty or null text, including an empty "data" field when compressed, leaves
                // Args.Result null instead of parsing.
                if (!string.IsNullOrEmpty(txt))
                {
                    ICollection<Chapter> chapters = JsonUtils.ToArray<Chapter>(txt, "entry");
                    RequestBookChapterResult resualt = new RequestBookChapterResult();
                    resualt.bookId = BookId;
                    resualt.chapterList = chapters;

                    Args.Result = resualt;
                }

            }
        }

        /// <summary>
        /// Returns raw unchanged when isCompressed is false. Otherwise it returns null for empty
        /// input, and invalid base64 makes Convert.FromBase64String throw FormatException, which
        /// propagates out of Execute.
        /// </summary>
        private async Task<string> GetData(string raw, bool isCompressed)
        {
            string result = raw;

            if (isCompressed)
            {
                if (string.IsNullOrEmpty(raw)) return null;

                byte[] data = Convert.FromBase64String(raw);
                // ZlibStream expects zlib-framed data with its header. Raw deflate or gzip bytes
                // would fail to decompress here.
                using (ZlibStream _ZS = new ZlibStream(data.AsBuffer().AsStream(), CompressionMode.Decompress))
                {
                    using (MemoryStream _MS = new MemoryStream())
                    {
                        // All decompressed bytes are collected before decoding, so a multi-byte
                        // UTF-8 character cannot be split across read boundaries.
                        await _ZS.CopyToAsync(_MS);
                        byte[] bf = _MS.ToArray();
                        result = Encoding.UTF8.GetString(bf, 0, bf.Length);
                    }
                }
            }

            return result;

        }
    }
}
