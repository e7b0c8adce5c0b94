/*
 * Writes informational log lines asynchronously to standard error, each prefixed with the local
 * time to the millisecond in invariant culture.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Com.ZalnoVel.Common.Logger
{
    /// <summary>
    /// Writes timestamped lines to standard error.
    /// </summary>
    public class LogWriter
    {
        public Task InfoAsync(string message)
        {
            return Console.Error.WriteLineAsync(
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " INFO " + message);
        }
    }
}
