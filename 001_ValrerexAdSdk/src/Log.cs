/*
 * Writes leveled, timestamped messages tagged with a per-instance prefix to the debug output. One
 * static threshold, shared by every instance, decides which levels get through.
 */
using System;
using System.Diagnostics;

namespace Valrerex.AdSdk
{
    /// <summary>
    /// Wrapper for debug log output.
    /// </summary>
    internal class Log
    {
        private string mPrefix;

        private void Print(LogLevel level, string format, params object[] args)
        {
            // The message is dropped when its level compares greater than the shared threshold, so
            // the order of the LogLevel values decides which levels count as more verbose.
            if (LogLevel < level)
            {
                return;
            }

            // The caller's format and args are expanded first and then wrapped with time,
            // upper-cased level and prefix; placeholders that don't match the args throw
            // FormatException here.
            System.Diagnostics.Debug.WriteLine(String.Format("{0:HH:mm:ss} {1} [{2}]: {3}", System.DateTime.Now, level.ToString().ToUpper(), mPrefix, String.Format(format, args)));
        }

        #region Properties

        /// <summary>
        /// Static, so setting it on any path changes filtering for all Log instances at once.
        /// </summary>
        internal static LogLevel LogLevel { get; set; }

        #endregion

        #region Constructors

        internal Log(string prefix)
        {
            mPrefix = prefix;
        }

        #endregion

        #region Instance functions

        internal void Debug(string format, params object[] args)
        {
            Print(LogLevel.Debug, format, args);
        }

        internal void Info(string format, params object[] args)
        {
            Print(LogLevel.Info, format, args);
        }

        internal void Error(string format, params object[] args)
        {
            Print(LogLevel.Error, format, args);
        }

        #endregion
    }
}
