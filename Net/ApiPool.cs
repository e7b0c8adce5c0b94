/*
 * Sends the client's store calls over one shared HttpClient. Each public call method packs its
 * arguments into an anonymous object, and Post serializes that object to JSON. Post then posts it
 * to ServerUrl plus "/api/" plus the calling method's own name, which CallerMemberName supplies.
 * Send adds the session token as an X-Token header whenever one is held, for these posts and for
 * DownloadRemoteFile's GETs alike. Only KeepToken sets that token, and it runs only on the replies
 * of GetSystemTokenAndSetStatus, GetUserToken and DeviceLogin. Replies always come back as an
 * HttpRes, even when sending fails.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using BCCrypto;
using Com.ZalnoVel.Common;
using Newtonsoft.Json;
using Windows.Storage;

namespace Com.ZalnoVel.Net
{
    /// <summary>
    /// The store's calls: each POSTs its arguments as JSON to {ServerUrl}/api/{method name}
    /// and never throws for transport errors (the reply then has IsOk false and ReturnCode -1).
    /// </summary>
    public class ApiPool
    {
        /// <summary>
        /// The single shared instance, so every caller shares its HttpClient and its session token.
        /// </summary>
        private static readonly ApiPool _instance = new ApiPool();
        private readonly HttpClient _client = new HttpClient();
        /// <summary>
        /// The last session token kept by KeepToken, and the only value Send attaches. It is null
        /// until a login reply brings one, and a later successful login replaces it.
        /// </summary>
        private string _token;

        public static ApiPool Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The server's base address, e.g. "http://127.0.0.1:5000"; calls fail while it is null.
        /// </summary>
        public string ServerUrl { get; set; }

        public async Task<HttpRes> GetSystemTokenAndSetStatus()
        {
            // Post(null) still sends a body of "{}".
            HttpRes res = await Post(null);
            // The flag is written whatever the outcome, so a failed retry sets it back to false.
            ApiPoolData.Instance.IsGetSystemTokenSuccess = res.IsOk;
            return KeepToken(res);
        }

        public Task<HttpRes> GetUserChallenge()
        {
            // This reply does not pass through KeepToken, so a token in the challenge reply never
            // becomes the session token.
            return Post(null);
        }

        public async Task<HttpRes> GetUserToken(string username, string passwd, string token)
        {
            // The anonymous object's member names become the JSON keys, e.g.
            // {"username":"a","passwd":"b","token":"c"}. An ok reply that carries a root token
            // replaces the session token.
            return KeepToken(await Post(new { username, passwd, token }));
        }

        public Task<HttpRes> ClientLogin(string key)
        {
            // The device serial number is taken from ApiPoolData here, not from the caller.
            return Post(new { key, sn = ApiPoolData.Instance.LocalSN });
        }

        public Task<HttpRes> UserGetInfo()
        {
            return Post(null);
        }

        public Task<HttpRes> GetDeviceChallenge(string devicetype)
        {
            return Post(new { devicetype });
        }

        public async Task<HttpRes> DeviceLogin(string challenge, BCX509Cert cert, string answer)
        {
            // With cert null, each certificate field is still sent as JSON null rather than left
            // out, because Newtonsoft includes null members by default.
            return KeepToken(await Post(new { challenge, answer, sdid = cert?.sdid, sn = cert?.sn, devicetype = cert?.deviceType, appid = cert?.appid }));
        }

        public Task<HttpRes> ClientConnectRegister(string guid, string token, bool isoffline)
        {
            return Post(new { guid, token, isoffline });
        }

        public Task<HttpRes> UserFeedBack(string productid, string sdid, string content)
        {
            return Post(new { productid, sdid, content });
        }

        public Task<HttpRes> ShelfGetBookList(uint count, bool withdeleted)
        {
            return Post(new { count, withdeleted });
        }

        public Task<HttpRes> ShelfAdd(string sdid, int rpid, int bookid)
        {
            return Post(new { sdid, rpid, bookid });
        }

        public Task<HttpRes> ShelfDeleteBook(uint rpid, uint bookid)
        {
            return Post(new { rpid, bookid });
        }

        public Task<HttpRes> BookGetBasicInfo(uint rpid, uint bookid)
        {
            return Post(new { rpid, bookid });
        }

        public Task<HttpRes> BookGetBasicInfoBySDID(uint rpid, uint bookid, string sdid)
        {
            return Post(new { rpid, bookid, sdid });
        }

        public Task<HttpRes> BookGetBasicInfoList(string rpbookids)
        {
            return Post(new { rpbookids });
        }

        public Task<HttpRes> BookGetAllChapterInfo(int rpid, int bookid, bool compressed)
        {
            return Post(new { rpid, bookid, compressed });
        }

        public Task<HttpRes> BookGetChapterListByPageNo(int rpid, int bookid, int pageindex, int pagesize)
        {
            return Post(new { rpid, bookid, pageindex, pagesize });
        }

        public Task<HttpRes> BookGetVipchapterInfo(string sdid, int rpid, int bookid, int pageindex, int pagesize, bool compressed)
        {
            return Post(new { sdid, rpid, bookid, pageindex, pagesize, compressed });
        }

        public Task<HttpRes> BookGetDownloadInfo(int rpid, int bookid, int filetype, bool compressed)
        {
            return Post(new { rpid, bookid, filetype, compressed });
        }

        public Task<HttpRes> GetSNBDownURLs(int rpid, int bookid, string chapterids, int filetype)
        {
            return Post(new { rpid, bookid, chapterids, filetype });
        }

        public Task<HttpRes> BookGetContentDownKeys(int rpid, int bookid, string chapterids, int filetype)
        {
            return Post(new { rpid, bookid, chapterids, filetype });
        }

        public Task<HttpRes> OrderGetUnpaidChapterInfo(int rpid, int bookid)
        {
            return Post(new { rpid, bookid });
        }

        public Task<HttpRes> OrderGetUnpaidChapterInfoNew(int rpid, int bookid, int chapterid)
        {
            return Post(new { rpid, bookid, chapterid });
        }

        public Task<HttpRes> OrderGetMultiChapterInfo(int rpid, int bookid, string chapterids)
        {
            return Post(new { rpid, bookid, chapterids });
        }

        public Task<HttpRes> OrderAllChapter(int rpid, int bookid)
        {
            return Post(new { rpid, bookid });
        }

        public Task<HttpRes> orderMultiChapterNew(int rpid, int bookid, int chapterid, int chapternum)
        {
            // The path segment is the method name exactly as spelled, so this posts to
            // /api/orderMultiChapterNew with its lowercase first letter. Renaming any call method
            // changes the endpoint it reaches.
            return Post(new { rpid, bookid, chapterid, chapternum });
        }

        public Task<HttpRes> OrderGetUserBalance()
        {
            return Post(null);
        }

        public Task<HttpRes> CategoryGetList()
        {
            return Post(null);
        }

        public Task<HttpRes> CategoryGetListWithNTop(string cateid, string booksize, string subcatesize)
        {
            return Post(new { cateid, booksize, subcatesize });
        }

        public Task<HttpRes> CategoryGetBookList(int cateid, int level, int pageindex, int pagesize)
        {
            return Post(new { cateid, level, pageindex, pagesize });
        }

        public Task<HttpRes> ToplistGetTopList()
        {
            return Post(null);
        }

        public Task<HttpRes> ToplistGetTopListWithNTop(string booksize)
        {
            return Post(new { booksize });
        }

        public Task<HttpRes> ToplistGetBookList(string toplistid, string pageindex, string pagesize)
        {
            return Post(new { toplistid, pageindex, pagesize });
        }

        public Task<HttpRes> GetNewestPulicBookList(int pageindex, int pagesize)
        {
            return Post(new { pageindex, pagesize });
        }

        public Task<HttpRes> GetNewestAuthorBookList(int pageindex, int pagesize)
        {
            return Post(new { pageindex, pagesize });
        }

        /// <summary>
        /// The nine filters are not sent (the server has none).
        /// </summary>
        public Task<HttpRes> SearchBook(string key, string sort, int pageindex, int pagesize, string filter1, string filter2, string filter3, string filter4, string filter5, string filter6, string filter7, string filter8, string filter9)
        {
            return Post(new { key, sort, pageindex, pagesize });
        }

        public Task<HttpRes> RecommandIntellibookList(string rpbook, string channel, int count, int pageindex, int pagesize)
        {
            return Post(new { rpbook, channel, count, pageindex, pagesize });
        }

        public Task<HttpRes> TipsGetList()
        {
            return Post(null);
        }

        public Task<HttpRes> CommentGetBookRateInfo(uint rpid, uint bookid)
        {
            return Post(new { rpid, bookid });
        }

        public Task<HttpRes> CommentGetListByBook(uint rpid, uint bookid, uint pageindex, uint pagesize)
        {
            return Post(new { rpid, bookid, pageindex, pagesize });
        }

        public Task<HttpRes> CommentPost(uint rpid, uint bookid, int type, string posterid, string title, string content, string rate)
        {
            return Post(new { rpid, bookid, type, posterid, title, content, rate });
        }

        /// <summary>
        /// GETs url and writes the bytes to filename (a '\' separates folders) in folder; true when written.
        /// </summary>
        public async Task<bool> DownloadRemoteFile(string url, StorageFolder folder, string filename)
        {
            try
            {
                // Going through Send means the session token header goes with the download request
                // too.
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                using (HttpResponseMessage resp = await Send(req))
                {
                    // A non-success status returns before anything is written, so no file is
                    // created or changed.
                    if (!resp.IsSuccessStatusCode)
                    {
                        return false;
                    }
                    // The whole body is held in memory before the file is opened.
                    byte[] bytes = await resp.Content.ReadAsByteArrayAsync();
                    // Backslashes become the platform separator, so a name like books\1_2\c.snb
                    // lands in subfolders of folder on any platform. Path.Combine returns filename
                    // alone when it is rooted.
                    string path = Path.Combine(folder.Path, filename.Replace('\\', Path.DirectorySeparatorChar));
                    // Creates any missing folders on the way, and does nothing when they already
                    // exist.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // An existing file at path is overwritten.
                    await File.WriteAllBytesAsync(path, bytes);
                    return true;
                }
            }
            catch (Exception)
            {
                // Any failure gives false and the exception itself is dropped. This covers an
                // invalid url, an unreachable host, a timeout and a file error.
                return false;
            }
        }

        /// <summary>
        /// The method argument comes from CallerMemberName, so each public call must call Post
        /// directly from its own body. Called through another helper, it would post to that
        /// helper's name instead.
        /// </summary>
        private async Task<HttpRes> Post(object args, [CallerMemberName] string method = null)
        {
            try
            {
                string url = ServerUrl.TrimEnd('/') + "/api/" + method;
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    // Null args become "{}", so every call posts a JSON object body.
                    req.Content = new StringContent(JsonConvert.SerializeObject(args ?? new object()), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage resp = await Send(req))
                    {
                        // The body is read whatever the status, so an error reply still hands
                        // HttpRes its returncode.
                        return new HttpRes(resp.IsSuccessStatusCode, await resp.Content.ReadAsStringAsync());
                    }
                }
            }
            catch (Exception)
            {
                // A null body makes HttpRes report ReturnCode -1 and IsOk false.
                return new HttpRes(false, null);
            }
        }

        private Task<HttpResponseMessage> Send(HttpRequestMessage req)
        {
            // The field is read once, so the null check and the header use the same value even if
            // a login replaces the token meanwhile.
            string token = _token;
            if (token != null)
            {
                // The header goes on this request, not on the shared client's defaults, so each
                // request carries the token that was current when it was sent.
                req.Headers.TryAddWithoutValidation("X-Token", token);
            }
            return _client.SendAsync(req);
        }

        /// <summary>
        /// Keeps the root "token" of a successful login reply as the session token.
        /// </summary>
        private HttpRes KeepToken(HttpRes res)
        {
            // A failed reply leaves the earlier token in place, and an ok reply without a root
            // "token" does not clear it.
            if (res.IsOk && res["token"] != null)
            {
                _token = res["token"];
            }
            return res;
        }
    }
}
