using System;
using System.Globalization;

namespace Com.ZalnoVel.Common.Util
{
    /// <summary>The text form of DATE_TIME columns.</summary>
    public static class DateTimeUtils
    {
        private const string Format = "yyyy-MM-dd HH:mm:ss";

        public static string ToBBString(DateTime time)
        {
            return time.ToString(Format, CultureInfo.InvariantCulture);
        }

        /// <summary>Reads ToBBString's text back; DateTime.MinValue for empty or bad text.</summary>
        public static DateTime ParseDBDateTime(string text)
        {
            DateTime time;
            if (string.IsNullOrEmpty(text) ||
                !DateTime.TryParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                return DateTime.MinValue;
            return time;
        }
    }
}
