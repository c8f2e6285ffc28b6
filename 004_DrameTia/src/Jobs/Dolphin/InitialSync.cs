using Quartz;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Dolphin
{
    /// <summary>The full sync of the first office, as the other kinds run it, then the incremental schedule.</summary>
    public class InitialSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);

            ScheduleManager.RemoveAllJobs("Dolphin InitialSync");
            Config.TaskInProgress = true;
            Config.CurrentTask = "Dolphin InitialSync";
            ScheduleManager.ScheduleBanner("InitialSync", "*", true);
            Config.RecordsFound = 0;
            Config.RecordsSent = 0;
            Config.RecordsSentErrors = 0;
            string syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            string tasks = @"[
                    {""NameSpace"":""DrameTia.Database.Dolphin"",""Tasks"":[
                        {""Class"":""Definitions"", ""Method"":""GetDefinitions"", ""ForceRestart"":0, ""InitialSync"":1},
                        {""Class"":""Providers"", ""Method"":""GetProviders"", ""ForceRestart"":0, ""InitialSync"":1},
                        {""Class"":""Locations"", ""Method"":""GetLocations"", ""ForceRestart"":0, ""InitialSync"":1},
                        {""Class"":""Languages"", ""Method"":""GetLanguages"", ""ForceRestart"":0, ""InitialSync"":1},
                        {""Class"":""Patients"", ""Method"":""GetPatients"", ""ForceRestart"":0, ""InitialSync"":1},
                        {""Class"":""Appointments"", ""Method"":""GetAppointments"", ""ForceRestart"":0, ""InitialSync"":1},
                        {""Class"":""PatientAccounting"", ""Method"":""GetPatientAccounting"", ""ForceRestart"":0, ""InitialSync"":1},
                        {""Class"":""Procedures"", ""Method"":""GetProcedures"", ""ForceRestart"":0, ""InitialSync"":1},
                        {""Class"":""ProcedureCodes"", ""Method"":""GetProcedureCodes"", ""ForceRestart"":0, ""InitialSync"":1},
                        {""Class"":""Recall"", ""Method"":""GetRecall"", ""ForceRestart"":0, ""InitialSync"":1},
                        {""Class"":""HistoricalData"", ""Method"":""GetAppointments"", ""ForceRestart"":0, ""InitialSync"":1}
                    ]}]";

            bool tasksSucceeded = Helpers.General.RunTaskFromJson(tasks, Config.Offices[0]);
            if (!tasksSucceeded || Config.stopProcess) { Config.TaskInProgress = false; return Task.CompletedTask; }

            SyncSuccess.Sync("InitialSync, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, syncLocalTime, Config.RecordsSent, Config.RecordsSentErrors);
            Program.WriteLine("======================= End InitialSync ==============================", false);
            Config.TaskInProgress = false;
            ScheduleManager.Reinitialize("InitialSync End");
            return Task.CompletedTask;
        }
    }
}
