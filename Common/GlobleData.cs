using Com.ZalnoVel.Common.Logger;
using Windows.Storage;

namespace Com.ZalnoVel.Common
{
    /// <summary>
    /// Process-wide state. The app sets the storage folders at launch.
    /// </summary>
    public static class GlobleData
    {
        public static bool isSNBInited { get; set; }

        /// <summary>Nothing in the library watches the network; it starts as available.</summary>
        public static bool isNetworkOK { get; set; } = true;

        public static StorageFolder SNBStorageFolder { get; set; }

        public static StorageFolder CoverStorageFolder { get; set; }

        public static LogWriter Log { get; } = new LogWriter();
    }
}
