/*
 * Runs the app's background tasks for logging in (online, device, default and offline), sending
 * feedback and fetching a book's basic info. Each class derives from Work, prepares Args in
 * ConstructArgs and does its job in the async Execute, reporting through Args.Status or
 * Args.Result. Online login chains a challenge, a token and, when no usable certificate is stored,
 * a key-based client login before it fetches user info. Device login instead parses the stored PFX
 * and answers a device challenge. All of them share session state through the ApiPoolData.Instance
 * singleton and persist the user through DBService.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Com.ZalnoVel.Net;
using System.Threading.Tasks;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Service.ThreadPool;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Service.Database;
using BCCrypto;
using SnbDecodeWinRT;
using Com.ZalnoVel.Service;
using Windows.Storage;

namespace Com.ZalnoVel.Service.ApiTask
{
    #region 用户相关
    /// <summary>
    /// U00101-手机发送登录请求
    /// </summary>
    public class ClientLogin : Work
    {

        public ClientLogin(string userName, string passwd)
        {
            UserName = userName;
            Passwd = passwd;

        }

        public string UserName { get; set; }
        public string Passwd { get; set; }


        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
        }


        /// <summary>
        /// The challenge token from GetUserChallenge is passed with the stored credentials to
        /// GetUserToken. Each failed response ends the method without setting Args.Status to
        /// SUCCESS.
        /// </summary>
        public override async Task Execute()
        {
            //U00101-手机发送登录请求
            var res = await ApiPool.Instance.GetUserChallenge();
            if (res.IsOk)
            {
                //存储token
                string token = res["token"];
                res = await ApiPool.Instance.GetUserToken(UserName, Passwd, token);
                if (res.IsOk)
                {
                    // Copying the token response into ApiPoolData comes first, because the UserID
                    // and SDID read further down are taken from it.
                    res.CopyTo(ApiPoolData.Instance);

                    var currentUser = DBService.CurrentUser();
                    // A stored user that lacks either PFX field counts as having no certificate,
                    // so the client registers again with a new local SN. Otherwise it reuses the
                    // saved SN.
                    if (currentUser == null ||
                        string.IsNullOrEmpty(currentUser.PfxPasswd) ||
                        string.IsNullOrEmpty(currentUser.PfxBase64))
                    {
                        //初始化
                        currentUser = new User();
                        // The SN is built from the device GUID and must be set before SnbInit and
                        // the key-based ClientLogin run.
                        ApiPoolData.Instance.LocalSN = "W8Metro-" + SystemUtils.Guid;
                        await BizCommon.SnbInit(ApiPoolData.Instance.LocalSN);

                        //U00110-依据用户名密码登录系统
                        var key = RsaManager.CreateKey();
                        res = await ApiPool.Instance.ClientLogin(key);

                        //得到U00110的返回数据,生成并保存证书
                        if (res.IsOk)
                        {
                            // Fields under "data" fill the new user, and the identifiers then come
                            // from the session rather than from the response.
                            res.CopyTo("data", currentUser);
                            currentUser.UserId = ApiPoolData.Instance.UserID;
                            currentUser.Sdid = ApiPoolData.Instance.SDID;
                            currentUser.SN = ApiPoolData.Instance.LocalSN;
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        ApiPoolData.Instance.LocalSN = currentUser.SN;
                        await BizCommon.SnbInit(ApiPoolData.Instance.LocalSN);
                    }

                    //U00111-获取用户信息
                    res = await ApiPool.Instance.UserGetInfo();

                    if (res.IsOk)
                    {
                        // User info is merged into the same object, whether new or stored, before
                        // it is saved. The balance is also mirrored into the session.
                        res.CopyTo("data", currentUser);
                        DBService.UpdateCurrentUser(currentUser);
                        ApiPoolData.Instance.Balance = currentUser.Balance;

                        // Recording the last user lets OffLineLogin restore this user later
                        // through GetLastLoginUser.
                        DBService.SaveLastLoginUser(ApiPoolData.Instance.UserID);

                        DBService.SetAutoLoginStatus(true);

                        Args.Status = WorkStatus.SUCCESS;
                    }
                }
            }
        }
    }

    public class DefaultUserLogin : Work
    {

        public DefaultUserLogin()
        {

        }


        protected override void ConstructArgs()
        {
            base.ConstructArgs();
        }


        public override async Task Execute()
        {
            // Looks up the fixed default user record and loads its balance, id and level into the
            // session.
            User user = DBService.GetUserByUserID("__Zalnovel_Default__");

            //更新余额
            ApiPoolData.Instance.Balance = user.Balance;
            ApiPoolData.Instance.UserID = user.UserId;
            ApiPoolData.Instance.UserLevel = user.Level;

            //离线模式,直接更改状态
            ApiPoolData.Instance.UserStatus = UserStatus.DEFAULT;

            // Seeds reserved books only on the first login, then clears and persists the flag so
            // the seeding happens once.
            if (null != user && user.IsFirstLogin)
            {
                //第一次登陆,投放一些书籍
                DBService.AddReservedBooksForUser(ApiPoolData.Instance.UserID, "000000");
                user.IsFirstLogin = false;
                DBService.UpdateCurrentUser(user);
            }

            // The shelf is pointed at the session user id before it reloads from the database.
            BookShelfService.Instance.SetUserId(ApiPoolData.Instance.UserID);
            BookShelfService.Instance.ReloadDB(true);
        }
    }

    /// <summary>
    /// U00104-终端中获取挑战
    /// </summary>
    public class DeviceLogin : Work
    {


        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
        }

        public override async Task Execute()
        {
            var currentUser = DBService.CurrentUser();
            // The certificate and its password are both stored as Base64. The password is UTF-8
            // text underneath, so both are decoded before ParsePfx.
            byte[] decodedPfxBytes = Convert.FromBase64String(currentUser.PfxBase64);
            byte[] pfxPasswdBytes = Convert.FromBase64String(currentUser.PfxPasswd);
            var pfxPasswd = Encoding.UTF8.GetString(pfxPasswdBytes, 0, pfxPasswdBytes.Length);
            BCX509Cert cert = X509Certificate.ParsePfx(decodedPfxBytes, pfxPasswd);
            // All four certificate fields must be non-empty. If any is empty, the method ends
            // without making a request.
            if (!string.IsNullOrEmpty(cert.deviceType) && !string.IsNullOrEmpty(cert.sdid)
                && !string.IsNullOrEmpty(cert.sn) && !string.IsNullOrEmpty(cert.appid))
            {
                var httpRes = await ApiPool.Instance.GetDeviceChallenge(cert.deviceType);
                if (httpRes.IsOk)
                {
                    string challenge = httpRes["data"];
                    // The server challenge is decrypted with the certificate. An empty result ends
                    // the login.
                    string decryptedPasswd = X509Certificate.GetEKeyPwd(challenge, cert);
                    if (!string.IsNullOrEmpty(decryptedPasswd))
                    {
                        //U0102-终端设备登录
                        httpRes = await ApiPool.Instance.DeviceLogin(challenge, cert, decryptedPasswd);

                        if (null != httpRes && httpRes.IsOk)
                        {
                            httpRes.CopyTo(currentUser);
                            httpRes.CopyTo(ApiPoolData.Instance);

                            //离线同步用
                            ApiPoolData.Instance.SDID = currentUser.Sdid;
                            ApiPoolData.Instance.SN = cert.sn;

                            // Registration is queued on the common pool and not awaited, so the
                            // user is saved and the status changed without waiting for it.
                            var c = new ClientConnectRegister(false);
                            ThreadPoolUtils.Common(c);
                            DBService.UpdateCurrentUser(currentUser);

                            //离线到登录状态
                            ApiPoolData.Instance.UserStatus = UserStatus.READY;

                            Args.Status = WorkStatus.SUCCESS;
                        }
                    }
                }
            }
        }
    }
    #endregion

    #region 反馈
    /// <summary>
    /// U0104
    /// </summary>
    public class FeedBackWork : Work
    {

        protected string Content { get; set; }



        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }


        public FeedBackWork(string content)
        {
            this.Content = content;
        }


        public override async Task Execute()
        {
            // A missing SDID is sent as an empty string.
            string sdid = ApiPoolData.Instance.SDID;
            if (string.IsNullOrEmpty(sdid))
                sdid = "";
            var httpRes = await ApiPool.Instance.UserFeedBack("800109614", sdid, Content);
            // Args.Result stays null unless the response is OK, so callers check it for "success".
            if (httpRes.IsOk)
                Args.Result = "success";
        }
    }
    #endregion

    #region 离线
    public class OffLineLogin : Work
    {
        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }


        public override async Task Execute()
        {
            // Reads the user that ClientLogin saved with SaveLastLoginUser.
            User user = DBService.GetLastLoginUser();

            ApiPoolData.Instance.LocalSN = user.SN;
            ApiPoolData.Instance.UserID = user.UserId;
            ApiPoolData.Instance.SDID = user.Sdid;
            ApiPoolData.Instance.Balance = user.Balance;

            // Session fields are filled before SnbInit runs. The OFFLINE status and the user's
            // books are set only if initialisation succeeds.
            bool isOk = await BizCommon.SnbInit(user.SN);

            if (isOk)
            {
                var ubooks = DBService.UserUBooks(user.UserId);
                Args.Result = ubooks;
                Args.Status = WorkStatus.SUCCESS;

                ApiPoolData.Instance.UserStatus = UserStatus.OFFLINE;
            }
        }
    }
    #endregion
    /// <summary>
    /// Pairs the requested book id with the Book filled from the response.
    /// </summary>
    public sealed class RequestBookBasicInfoResualt
    {
        public int bookid;
        public Book rusualtBook;
    }
    public sealed class RequestBookBasicInfo : Work
    {
        /// <summary>
        /// The ids are stored as int and cast to uint at request time. In the default unchecked
        /// context, negative values would wrap to large numbers.
        /// </summary>
        private int RpId; private int BookId;
        public RequestBookBasicInfo(int rd, int bd)
        {
            RpId = rd; BookId = bd;
            // Calling ConstructArgs here ensures Args exists with a null Result before Execute
            // runs.
            ConstructArgs();
        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public override async Task Execute()
        {
            HttpRes res = await ApiPool.Instance.BookGetBasicInfo((uint)RpId, (uint)BookId);

            if (res.IsOk)
            {
                // On a failed response Args.Result stays null. Only a successful one yields the
                // paired result.
                Book book = new Book();
                res.CopyTo("data", book);
                RequestBookBasicInfoResualt rus = new RequestBookBasicInfoResualt();

                rus.bookid = BookId;
                rus.rusualtBook = book;
                Args.Result = rus;
            }
        }
    }

    /// <summary>
    /// Has the same layout as RequestBookBasicInfoResualt: a book id and the Book it produced.
    /// </summary>
    public sealed class RequestBookBasicInfoBySDIDResualt
    {
        public int bookid;
        public Book rusualtBook;
    }
}
