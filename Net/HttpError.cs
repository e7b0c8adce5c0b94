using Com.ZalnoVel.Common.Util;

namespace Com.ZalnoVel.Net
{
    /// <summary>
    /// Texts for the store's return codes (strings SID_Error_&lt;code&gt; of Common's resource).
    /// </summary>
    public static class HttpError
    {
        public static string GetErrorInfo(int code)
        {
            return StringHelper.GetStringByID("SID_Error_" + code) ?? StringHelper.GetStringByID("SID_Error_Unknown");
        }
    }
}
