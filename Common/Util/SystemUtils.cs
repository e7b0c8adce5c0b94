namespace Com.ZalnoVel.Common.Util
{
    public static class SystemUtils
    {
        /// <summary>This process's device id (32 hex digits), the same for every read.</summary>
        public static string Guid { get; } = System.Guid.NewGuid().ToString("N");
    }
}
