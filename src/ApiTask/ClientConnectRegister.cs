/*
 * Registers this client with the server using the GUID from SystemUtils and the offline flag given
 * at construction. Args.Result is set to "OK" up front, and Execute leaves it unchanged whatever
 * the call returns.
 */
using Com.ZalnoVel.Common.Util;
using Com.ZalnoVel.Net;
using Com.ZalnoVel.Service.ThreadPool;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Service.ApiTask
{
    /// <summary>
    /// 客户端连接服务器并验证
    /// </summary>
    public class ClientConnectRegister : Work
    {
        public ClientConnectRegister(bool bOffline = false)
        {
            this.IsOffline = bOffline;
        }

        public bool IsOffline { get; set; }

        protected override void ConstructArgs()
        {
            Args = new WorkEventArgs();
            Args.Result = "OK";
        }

        public override async Task Execute()
        {
            var guid = SystemUtils.Guid;


            var result = await ApiPool.Instance.ClientConnectRegister(guid, "", IsOffline);
        }
    }
}
