using System;
using System.Globalization;

namespace Com.ZalnoVel.Common.Crash
{
    /// <summary>
    /// Writes caught exceptions and error messages to standard error.
    /// </summary>
    public static class CrashReportTrace
    {
        public static void WriteException(Exception ex)
        {
            Write("EXCEPTION " + ex);
        }

        /// <param name="isError">true for an error, false for a plain message.</param>
        public static void WriteMsgLog(string msg, bool isError)
        {
            Write((isError ? "ERROR " : "INFO ") + msg);
        }

        private static void Write(string line)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line);
        }
    }
}
