/*
 * Pulls Eaglesoft historical appointments and then historical procedures. Afterwards it stores the
 * start time as the last historical update, both in Scheduling and under the API registry key. A
 * failing step is logged through ScheduledTaskError and does not stop the job. Only
 * Config.stopProcess ends it early, and then neither the timestamp nor the success record is
 * written. It waits for the shared Config.TaskInProgress flag, then removes scheduled Eaglesoft
 * Historical Data jobs before taking the flag.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using PridaNor.Helpers;
using DrameTia.Database.Eaglesoft;
using DrameTia.Settings;

namespace DrameTia.Jobs.Eaglesoft
{
    public class HistoricalDataJob : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);
            ScheduleManager.RemoveAllJobs("Eaglesoft Historical Data"); // We should only ever do this one at a time! 

            Config.TaskInProgress = true;
            Config.CurrentTask = "Eaglesoft HistoricalDataJob";

            ScheduleManager.ScheduleBanner("HistoricalData", "*");

            Program.WriteLine("======================= HistoricalData ==============================", false);
            Program.WriteLine($"Started at: {DateTime.Now}", false);
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);

            var syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Read from DateTime.Now before the pulls start, in the same format as syncLocalTime;
            // this is the value saved as LastHistoricalUpdate.
            string lastSyncUTC = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // A false result is logged and the job still goes on to procedures.
            if (!DrameTia.Database.Eaglesoft.HistoricalData.GetAppointments()) ErrorLogging.ScheduledTaskError("HistoricalData.GetAppointments", 30, true);
            if (Config.stopProcess) { Config.TaskInProgress = false; return System.Threading.Tasks.Task.CompletedTask; }

            if (!DrameTia.Database.Eaglesoft.HistoricalData.GetProcedures()) ErrorLogging.ScheduledTaskError("HistoricalData.GetProcedures", 30, true);
            if (Config.stopProcess) { Config.TaskInProgress = false; return System.Threading.Tasks.Task.CompletedTask; }

            // Lets set the key and end here.
            Scheduling.LastHistoricalUpdate = lastSyncUTC;
            // The registry copy outlasts the process, while Scheduling holds the in-memory value.
            RegistryUtils.SetValue("API", "LastHistoricalUpdate", lastSyncUTC, false, Helper.PridaNorLogPath);

            SyncSuccess.Sync("historicalSync", syncLocalTime);

            Program.WriteLine("======================= End HistoricalData ==============================", false);

            Config.TaskInProgress = false;
            return System.Threading.Tasks.Task.CompletedTask;
        }

    }
}
