/*
 * Restores the last signed-in user's session. It first makes sure a system token is held, then
 * copies the stored user's SN, user ID, SDID and balance into the shared ApiPoolData instance. It
 * then initialises that SN and, on success, queues a DeviceLogin whose Ended event carries
 * AutoLoginEnd.
 */
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Model.DataBaseModel;
using Com.ZalnoVel.Service.Database;
using Com.ZalnoVel.Service.ThreadPool;
using System;
using System.Threading.Tasks;
using Com.ZalnoVel.Net;
namespace Com.ZalnoVel.Service.ApiTask
{
    public class AutoLogin : Work
    {
        public AutoLogin() : base()
        {

        }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = null;
        }

        public WorkEventHandler AutoLoginEnd { get; set; }

        public async override Task Execute()
        {
            // The token request is skipped when an earlier call already succeeded, so repeated
            // auto-logins reuse the status held in ApiPoolData.
            if (ApiPoolData.Instance.IsGetSystemTokenSuccess == false)
            {
                await ApiPool.Instance.GetSystemTokenAndSetStatus();
            }
            
            var user = DBService.GetLastLoginUser();

            ApiPoolData.Instance.LocalSN = user.SN;
            ApiPoolData.Instance.UserID = user.UserId;
            ApiPoolData.Instance.SDID = user.Sdid;
            ApiPoolData.Instance.Balance = user.Balance;

            var result = await BizCommon.SnbInit(user.SN);

            // When SnbInit fails, no device login is queued; AutoLoginEnd is attached to this
            // work's own Ended event instead, so the caller's handler is wired in both branches.
            if (result == false)
            {
                this.Ended += AutoLoginEnd;
            }
            else
            {
                var deviceLogin = new DeviceLogin();

                deviceLogin.Ended += AutoLoginEnd;
                
                ThreadPoolUtils.Common(deviceLogin);
            }
        }


    }
}
