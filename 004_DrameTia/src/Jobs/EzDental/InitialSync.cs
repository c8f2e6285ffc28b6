/*
 * Performs the full EzDental initial load as a Quartz job. It waits for the shared
 * Config.TaskInProgress flag, removes the scheduled jobs, zeroes the record counters and clears
 * DataQuickStore.UpdateOnly. It then hands a JSON task list and the first configured office to
 * General.RunTaskFromJson. Both early returns, and the path after the catch, clear the flag and
 * call ScheduleManager.Reinitialize to rebuild the removed schedule. A success record with the
 * found, sent and error counts is written only after a successful task run.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.EzDental;
using DrameTia.Helpers;
using DrameTia.Settings;

namespace DrameTia.Jobs.EzDental
{
    public class InitialSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress)
                Thread.Sleep(Config.ShortWait);

            ScheduleManager.RemoveAllJobs("EZ Init");

            Config.TaskInProgress = true;
            Config.CurrentTask = "EzDental InitialSync";
            ScheduleManager.ScheduleBanner("InitialSync", "*",true);
            string updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // These shared counters are read back into the success record, so they are zeroed here
            // to describe this run alone.
            Config.RecordsFound = 0;
            Config.RecordsSent = 0;
            Config.RecordsSentErrors = 0;
            DataQuickStore.UpdateOnly = false;
           
            // One namespace entry lists eleven class and method pairs, each with ForceRestart 0
            // and InitialSync 1. Definitions, providers, locations and languages come first, and
            // the HistoricalData entry names the GetAppointments method.
            string tasks = @"[
                    {""NameSpace"":""DrameTia.Database.EzDental"",""Tasks"":[
                    {""Class"":""Definitions"",                ""Method"":""GetDefinitions"",            ""ForceRestart"":0,    ""InitialSync"":1},
                    {""Class"":""Providers"",                ""Method"":""GetProviders"",            ""ForceRestart"":0,    ""InitialSync"":1},
                    {""Class"":""Locations"",                ""Method"":""GetLocations"",            ""ForceRestart"":0,    ""InitialSync"":1},
                    {""Class"":""Languages"",                ""Method"":""GetLanguages"",            ""ForceRestart"":0,    ""InitialSync"":1},
                    {""Class"":""Patients"",                ""Method"":""GetPatients"",                ""ForceRestart"":0,    ""InitialSync"":1},
                    {""Class"":""Appointments"",            ""Method"":""GetAppointments"",            ""ForceRestart"":0,    ""InitialSync"":1},
                    {""Class"":""PatientAccounting"",        ""Method"":""GetPatientAccounting"",    ""ForceRestart"":0,    ""InitialSync"":1},
                    {""Class"":""Procedures"",                ""Method"":""GetProcedures"",            ""ForceRestart"":0,    ""InitialSync"":1},
                    {""Class"":""Recall"",                    ""Method"":""GetRecall"",                ""ForceRestart"":0,    ""InitialSync"":1},
                    {""Class"":""ProcedureCodes"",            ""Method"":""GetProcedureCodes"",        ""ForceRestart"":0,    ""InitialSync"":1},
                    {""Class"":""HistoricalData"",		    ""Method"":""GetAppointments"",	        ""ForceRestart"":0,	""InitialSync"":1}
                ]}]";
            try
            {
                // Throws if no office is configured; the catch below logs it.
                Office office = Config.Offices[0];
                // Fresh DataQuickStore data is loaded after the office lookup and before the task
                // list runs, so an empty office list stops the job before either step.
                DataQuickStore.GetFreshData();
                // A false result returns early, after clearing the flag and rebuilding the
                // schedule, with no success record and no end banner.
                if (!General.RunTaskFromJson(tasks, office))
                {
                    Config.TaskInProgress = false;
                    ScheduleManager.Reinitialize("InitialSync End");
                    return Task.CompletedTask;
                }

                // A stop request skips the success record.
                if (Config.stopProcess)
                {
                    Config.TaskInProgress = false;
                    ScheduleManager.Reinitialize("InitialSync End");
                    return Task.CompletedTask;
                }
                SyncSuccess.Sync("InitialSync, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, updateTime, Config.RecordsSent, Config.RecordsSentErrors, 1, null);
            }
            catch (Exception e)
            {
                // The exception is logged with its message and stack trace, including the one from
                // an empty Config.Offices. Control then falls through to the end banner, the flag
                // clear and the rebuild, with no success record.
                Program.WriteLine("Error running tasks for EZDental: " + e.Message, true);
                Program.WriteLine("StackTrace: " + e.StackTrace, true);
            }

            Program.WriteLine(" ======================= End InitialSync ==============================");
            Config.TaskInProgress = false;
            ScheduleManager.Reinitialize("InitialSync End");
            return Task.CompletedTask;
        }
    }
}
