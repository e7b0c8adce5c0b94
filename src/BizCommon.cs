/*
 * Initializes the RSA manager with a serial string at most once, tracking success in a shared
 * global flag that is returned. A failed init is logged and leaves the flag false, so a later call
 * tries again.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using SnbDecodeWinRT;
using Com.ZalnoVel.Common;
using Com.ZalnoVel.Common.Crash;

namespace Com.ZalnoVel.Service
{
    class BizCommon
    {
        public static async Task<bool> SnbInit(string sn)
        {
            if (!GlobleData.isSNBInited)//don't initialize a singleton twice
            {
                try
                {
                    await RsaManager.InitAsync(sn);
                    GlobleData.isSNBInited = true;
                }
                catch (Exception ex)
                {
                    CrashReportTrace.WriteException(ex);
                    GlobleData.isSNBInited = false;
                }

            }
            return GlobleData.isSNBInited;
        }
    }
}
