/*
 * Pulls PracticeWorks historical appointments and then historical procedures. It then records the
 * start time as the last historical update, both in Scheduling and under the API registry key. It
 * waits for the shared Config.TaskInProgress flag and holds it throughout. A failed step is logged
 * and the job goes on. A Config.stopProcess request releases the flag and returns before the
 * timestamp and the historical_appointments success record are written.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using PridaNor.Helpers;
using DrameTia;
using DrameTia.Database.PracticeWorks;
using DrameTia.Settings;

namespace DrameTia.Jobs.PracticeWorks
{
    public class HistoricalDataJob : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);

            Config.TaskInProgress = true;
            Config.CurrentTask = "PracticeWorks HistoricalDataJob";

            var syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            Program.WriteLine("======================= HistoricalData ==============================", false);
            Program.WriteLine($"Started at: {DateTime.Now}", false);
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);

            // Read before the pulls start; this is the value stored as LastHistoricalUpdate.
            string lastSyncUTC = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // A false result is logged with ScheduledTaskError and the job continues to
            // procedures.
            if (!DrameTia.Database.PracticeWorks.HistoricalData.GetAppointments()) ErrorLogging.ScheduledTaskError("HistoricalData.GetAppointments", 30, true);
            if (Config.stopProcess) { Config.TaskInProgress = false; return System.Threading.Tasks.Task.CompletedTask; }
            if (!DrameTia.Database.PracticeWorks.HistoricalData.GetProcedures()) ErrorLogging.ScheduledTaskError("HistoricalData.GetProcedures", 30, true);
            if (Config.stopProcess) { Config.TaskInProgress = false; return System.Threading.Tasks.Task.CompletedTask; }

            // Lets set the key and end here.
            Scheduling.LastHistoricalUpdate = lastSyncUTC;
            // Persisted in the registry so the value outlasts the process; Scheduling keeps the
            // in-memory copy.
            RegistryUtils.SetValue("API", "LastHistoricalUpdate", lastSyncUTC, false, Helper.PridaNorLogPath);


            Program.WriteLine("======================= End HistoricalData ==============================", false);

            SyncSuccess.Sync("historical_appointments", syncLocalTime);


            Config.TaskInProgress = false;
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
