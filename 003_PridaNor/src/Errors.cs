using System;

namespace PridaNor
{
    /// <summary>
    /// Writes an exception, where it happened and what was being done, into the log file.
    /// </summary>
    public static class Errors
    {
        public static void GeneralException(Exception ex, string Location, string Action, string Office = "", string BearerToken = "", string LogFileName = "PridaNor.log", string Version = "")
        {
            Write("Error", ex, Location, Action, LogFileName, Version);
        }

        public static void DatabaseException(Exception ex, string Location, string Action, string BearerToken = "", string LogFileName = "PridaNor.log", string Version = "")
        {
            Write("Database Error", ex, Location, Action, LogFileName, Version);
        }

        public static void MySQLException(Exception ex, string Location, string Action, string BearerToken = "", string LogFileName = "PridaNor.log", string Version = "")
        {
            Write("MySQL Error", ex, Location, Action, LogFileName, Version);
        }

        private static void Write(string kind, Exception ex, string Location, string Action, string LogFileName, string Version)
        {
            Log.WriteLine("[" + kind + "] " + Location + " - " + Action + (string.IsNullOrEmpty(Version) ? "" : " (" + Version + ")") + ": " + ex?.Message
                + Environment.NewLine + ex?.StackTrace, true, 1, LogFileName);
        }
    }
}
