using System;
using System.IO;

namespace DDPCreateUser
{
    /// <summary>
    /// DDPCreateUser.log, in the folder injectLogFilePath names (the current folder until then).
    /// Written from the worker and the UI thread, one line at a time.
    /// </summary>
    internal static class LogFile
    {
        private static readonly object writing = new object();
        private static string logFilePath = string.Empty;

        internal static void injectLogFilePath(string path)
        {
            logFilePath = path;
        }

        internal static void WriteToLogFile(string message)
        {
            lock (writing)
            {
                try
                {
                    File.AppendAllText(logFilePath + "DDPCreateUser.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
                catch (Exception)
                {
                    // A log that can't be written must not stop the update.
                }
            }
        }
    }
}
