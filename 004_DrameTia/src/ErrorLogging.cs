using System;
using System.Threading;

namespace DrameTia
{
    public static class ErrorLogging
    {
        /// <summary>
        /// A scheduled task that failed: logged (into the file whatever the debug level when
        /// WriteToLogs is set) and counted; the job waits WaitSeconds before going on.
        /// </summary>
        public static void ScheduledTaskError(string Task, int WaitSeconds = 0, bool WriteToLogs = false)
        {
            Interlocked.Increment(ref Config.ErrorCount);
            Program.WriteLine("Scheduled task failed: " + Task + " (errors: " + Config.ErrorCount + ")", false, 1, WriteToLogs: WriteToLogs);
            Thread.Sleep(WaitSeconds * 1000);
        }

        public static void MySQLException(Exception ex, string Location, string Action, string Extra = "", string BearerToken = null)
        {
            Interlocked.Increment(ref Config.ErrorCount);
            PridaNor.Errors.MySQLException(ex, Location, Action + (string.IsNullOrEmpty(Extra) ? "" : " " + Extra), BearerToken ?? "", "DrameTia.log");
        }
    }
}
