namespace Com.ZalnoVel.Common
{
    /// <summary>
    /// The signed-in user's session values. HttpRes.CopyTo fills UserID and SDID from the
    /// reply keys "userid" and "sdid", so the properties stay public get/set.
    /// </summary>
    public class ApiPoolData
    {
        private static readonly ApiPoolData _Instance = new ApiPoolData();

        public static ApiPoolData Instance
        {
            get { return _Instance; }
        }

        public string UserID { get; set; }

        public string SDID { get; set; }

        public string SN { get; set; }

        public string LocalSN { get; set; }

        public int Balance { get; set; }

        public int UserLevel { get; set; }

        public UserStatus UserStatus { get; set; }

        /// <summary>Set by ApiPool.GetSystemTokenAndSetStatus.</summary>
        public bool IsGetSystemTokenSuccess { get; set; }

        public bool IsDefaultUser
        {
            get { return UserID == "__Zalnovel_Default__"; }
        }
    }

    public enum UserStatus
    {
        DEFAULT,
        READY,
        OFFLINE,
        /// <summary>Signed in on line (DeviceLogin: 离线到登录状态).</summary>
        Logged = READY,
        /// <summary>The default user's offline mode.</summary>
        Local = DEFAULT
    }
}
