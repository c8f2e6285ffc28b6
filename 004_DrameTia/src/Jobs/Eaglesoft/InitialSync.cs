/*
 * Runs a full first sync as a Quartz job. A JSON task list is handed to
 * DrameTia.Helpers.General.RunTaskFromJson, which runs it against the first configured office. The
 * Kind property sets both the Database namespace and the labels, so a subclass that overrides it
 * reuses the whole sequence. Before the run the job waits for the shared Config.TaskInProgress
 * flag, zeroes the shared record counters and loads office 1's defaults. Whether or not the tasks
 * succeed, it releases the flag and rebuilds the schedule, but only a successful run writes the
 * success record with the counts.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Helpers;
using DrameTia.Settings;

namespace DrameTia.Jobs.Eaglesoft
{
    public class InitialSync : IJob
    {
        /// <summary>The kind whose Database namespace the tasks run in (Dolphin's job runs the same sync).</summary>
        protected virtual string Kind => "Eaglesoft";

        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);

            // Removes scheduled jobs under this label after the wait and before the flag is taken.
            ScheduleManager.RemoveAllJobs(Kind + " InititalSync");

            Config.TaskInProgress = true;
            Config.CurrentTask = Kind + " InitialSync";
            ScheduleManager.ScheduleBanner("InitialSync", "*", true);


            // These shared counters feed the success record below, so they are zeroed here to
            // cover this run alone.
            Config.RecordsFound = 0;
            Config.RecordsSent = 0;
            Config.RecordsSentErrors = 0;

            // Get global defaults
            Office.GetOffice(1);

            string syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Entries run in list order. Kind is spliced into NameSpace, so for Eaglesoft the
            // first entry names DrameTia.Database.Eaglesoft.Definitions with GetDefinitions. Every
            // entry has ForceRestart 0 and InitialSync 1.
            string tasksAndMethods = @"[
                    {""NameSpace"":""DrameTia.Database." + Kind + @""",""Tasks"":[
                        {""Class"":""Definitions"",             ""Method"":""GetDefinitions"",		     ""ForceRestart"":0,	""InitialSync"":1},
                        {""Class"":""Providers"",               ""Method"":""GetProviders"",		     ""ForceRestart"":0,	""InitialSync"":1},
                        {""Class"":""Locations"",               ""Method"":""GetLocations"",		     ""ForceRestart"":0,	""InitialSync"":1},
                        {""Class"":""Languages"",               ""Method"":""GetLanguages"",		     ""ForceRestart"":0,	""InitialSync"":1},
                        {""Class"":""Patients"",                ""Method"":""GetPatients"",		         ""ForceRestart"":0,	""InitialSync"":1},
                        {""Class"":""Appointments"",            ""Method"":""GetAppointments"",		     ""ForceRestart"":0,	""InitialSync"":1},
                        {""Class"":""PatientAccounting"",		""Method"":""GetPatientAccounting"",	 ""ForceRestart"":0,	""InitialSync"":1},
                        {""Class"":""Procedures"",		        ""Method"":""GetProcedures"",		     ""ForceRestart"":0,	""InitialSync"":1},
                        {""Class"":""ProcedureCodes"",		    ""Method"":""GetProcedureCodes"",		 ""ForceRestart"":0,	""InitialSync"":1},
                        {""Class"":""Recall"",		            ""Method"":""GetRecall"",		         ""ForceRestart"":0,	""InitialSync"":1},
                        {""Class"":""HistoricalData"",		    ""Method"":""GetAppointments"",		     ""ForceRestart"":0,	""InitialSync"":1}
                    ]}]";

            // Only the first entry of Config.Offices is synced by this job.
            Office office = Config.Offices[0];

            bool tasksSucceeded = DrameTia.Helpers.General.RunTaskFromJson(tasksAndMethods, office);
            // On failure the flag is cleared and the schedule rebuilt, but the success record is skipped.
            if (!tasksSucceeded || Config.stopProcess) { Config.TaskInProgress = false; ScheduleManager.Reinitialize("InitialSync End"); return System.Threading.Tasks.Task.CompletedTask; }

            // The counts come from the shared counters zeroed above; the sent and error counts are
            // also passed as separate arguments along with the start time.
            SyncSuccess.Sync("InitialSync, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, syncLocalTime, Config.RecordsSent, Config.RecordsSentErrors);

            // Prints Scheduling.LastFullUpdate as it stands; this job does not assign it.
            Program.WriteLine("Finished and set LastUpdate to: " + Scheduling.LastFullUpdate, false);
            Program.WriteLine("======================= End InitialSync ==============================", false);

            Config.TaskInProgress = false;
            ScheduleManager.Reinitialize("InitialSync End");
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
