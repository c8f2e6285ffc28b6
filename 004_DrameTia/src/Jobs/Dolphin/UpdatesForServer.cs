using DrameTia.Database.Dolphin;
using DrameTia.Settings;
using Quartz;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Dolphin
{
    /// <summary>
    /// The incremental sync, as the other kinds run it: each enabled Dolphin office's task list,
    /// CleanOld every fifth run, providers, languages and locations every twentieth.
    /// </summary>
    public class UpdatesForServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            try
            {
                Config.SyncId = DateTime.Now;
                ScheduleManager.ScheduleBanner("Sending Updates to Server", "*", false);
                string LastSuccessfulCheckin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                bool tasksSucceeded = false;
                if (Config.ErrorCount >= 10)
                {
                    ScheduleManager.Reinitialize("UpdatesForServer Config.ErrorCount >= 10");
                }

                string tasks = @"[
                    {""NameSpace"":""DrameTia.Database.Dolphin"",""Tasks"":[
                        {""Class"":""Patients"", ""Method"":""GetPatients"", ""ForceRestart"":0, ""InitialSync"":0},
                        {""Class"":""Appointments"", ""Method"":""GetAppointments"", ""ForceRestart"":0, ""InitialSync"":0},
                        {""Class"":""PatientAccounting"", ""Method"":""GetPatientAccounting"", ""ForceRestart"":0, ""InitialSync"":0},
                        {""Class"":""Procedures"", ""Method"":""GetProcedures"", ""ForceRestart"":0, ""InitialSync"":0},
                        {""Class"":""Recall"", ""Method"":""GetRecall"", ""ForceRestart"":0, ""InitialSync"":0},
                        {""Class"":""HistoricalData"", ""Method"":""GetAppointments"", ""ForceRestart"":0, ""InitialSync"":0}
                    ]}]";

                foreach (Office o in Config.Offices)
                {
                    Config.RecordsFound = 0;
                    Config.RecordsSent = 0;
                    Config.RecordsSentErrors = 0;
                    if (o.ClinicEnabled != "true" || o.SoftwareName != "Dolphin")
                    {
                        continue;
                    }
                    Config.BearerToken = o.BearerToken;
                    ScheduleManager.preventOverlap("Dolphin UpdatesForServer");
                    Config.TaskInProgress = true;
                    Config.CurrentTask = "Dolphin UpdatesForServer";
                    tasksSucceeded = Helpers.General.RunTaskFromJson(tasks, o);

                    if (Config.SyncCounter >= 5 || Config.appUptime.Minutes < 5)
                    {
                        if (!CleanOld.CleanIt(false, o.id)) { tasksSucceeded = false; ErrorLogging.ScheduledTaskError("CleanOld.CleanIt", 30, false); }
                        Config.SyncCounter = 0;
                    }
                    if (Config.LongSyncCounter >= 20 || Config.appUptime.Minutes < 5)
                    {
                        if (!Providers.GetProviders(false, o.id)) { tasksSucceeded = false; ErrorLogging.ScheduledTaskError("Providers.GetProviders", 30, false); }
                        if (!Languages.GetLanguages(false, o.id)) { tasksSucceeded = false; ErrorLogging.ScheduledTaskError("Languages.GetLanguages", 30, false); }
                        if (!Locations.GetLocations(false, o.id)) { tasksSucceeded = false; ErrorLogging.ScheduledTaskError("Locations.GetLocations", 30, false); }
                        Config.LongSyncCounter = 0;
                    }
                    Config.TaskInProgress = false;
                }
                Config.SyncCounter++;
                Config.LongSyncCounter++;

                if (tasksSucceeded)
                {
                    SyncSuccess.Sync("updatesforserver, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, LastSuccessfulCheckin, Config.RecordsSent, Config.RecordsSentErrors);
                }
                else
                {
                    Program.WriteLine("******************************** UpdatesForServer Had an Error ************************************", false, 1);
                }
            }
            catch (Exception e)
            {
                Config.TaskInProgress = false;
                Program.WriteLine("Outer error on Dolphin UpdatesForServer. Error: " + e.Message, true, 5);
            }
            return Task.CompletedTask;
        }
    }
}
