// Stands in for the device maker's KComm library, which can't be had: its log.
namespace KComm
{
    using System;
    using System.IO;

    public static class Utils
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// The log file, in the temporary folder.
        /// </summary>
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "KComm.log");

        /// <summary>
        /// Appends a time-stamped line to the log file.
        /// </summary>
        public static void writeToLogFile(string text)
        {
            lock (_lock)
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
        }
    }
}
