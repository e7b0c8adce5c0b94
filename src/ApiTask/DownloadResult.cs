/*
 * Outcome of a download: success flag plus failure text or success payload.
 */
using System;

namespace Com.ZalnoVel.Service.ApiTask
{
    public class DownloadResult
    {
        public bool Succeed { get; set; }
        public String FailedInfo { get; set; }
        public Object SucceedInfo { get; set; }
    }
}
