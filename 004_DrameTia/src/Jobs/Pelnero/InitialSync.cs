/*
 * Performs a full data sync for each enabled office whose SoftwareName is Pelnero. Execute calls
 * JobTasks and then rebuilds the schedule. JobTasks walks Config.Offices in order, skips offices
 * whose last full update is still recent, and hands a fixed JSON task list to RunTaskFromJson for
 * each remaining office, setting the shared counters and TaskInProgress flag around it. On success
 * it stores the office's LastFullUpdate and sends a SyncSuccess record.
 */
using Newtonsoft.Json.Linq;
using Quartz;
using PridaNor;
using PridaNor.Helpers;
using DrameTia.Helpers;
using DrameTia.JSONDataSources;
using DrameTia.Settings;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Pelnero
{
    public class InitialSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            try
            {
                string LastSuccessfulCheckin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                JobTasks();
                // This runs whatever JobTasks returns, so the schedule is also rebuilt after a
                // failed or stopped run. On success JobTasks has already called Reinitialize once
                // itself.
                ScheduleManager.Reinitialize("InitialSync End");
            }
            catch (Exception ex)
            {
                // An exception from JobTasks or Reinitialize is only printed here, and in that
                // case the Reinitialize call above does not run.
                Console.WriteLine(ex);
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Runs a full sync for each enabled Pelnero office. It returns false as soon as one
        /// office's task list fails or a stop is requested, so offices later in the list are left
        /// for the next run.
        /// </summary>
        public static bool JobTasks()
        {
            ScheduleManager.RemoveAllJobs("Pelnero InitialSync");
            ScheduleManager.ScheduleBanner("InitialSync", "*", false);
            string LastSuccessfulCheckin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Config.RecordsFound = 0;
            Config.RecordsSent = 0;
            Config.RecordsSentErrors = 0;
            // Holds the result of the last office whose task list ran. If no office runs, for
            // example because each one is disabled, not Pelnero, or skipped as recent, it stays
            // false and JobTasks returns false at the end.
            bool doDefs = false;
            // Each entry names a class in the given namespace and the method to run on it. Every
            // entry carries InitialSync 1 and ForceRestart 0, and RunTaskFromJson receives this
            // list together with the office.
            string tasks_DataScope_Job = @"[
                    {""NameSpace"":""DrameTia.Database.Pelnero"",""Tasks"":[
                        { ""Class"":""Definitions"",         ""Method"":""GetDefinitions"",		    ""ForceRestart"":0,	""InitialSync"":1},
                        { ""Class"":""Providers"",           ""Method"":""GetProviders"",		    ""ForceRestart"":0,	""InitialSync"":1},
                        { ""Class"":""Locations"",           ""Method"":""GetLocations"",		    ""ForceRestart"":0,	""InitialSync"":1},
                        { ""Class"":""Languages"",           ""Method"":""GetLanguages"",		    ""ForceRestart"":0,	""InitialSync"":1},
                        { ""Class"":""Patients"",            ""Method"":""GetPatients"",		    ""ForceRestart"":0,	""InitialSync"":1},
                        { ""Class"":""Appointments"",		 ""Method"":""GetAppointments"",		""ForceRestart"":0,	""InitialSync"":1},
                        { ""Class"":""Procedures"",		     ""Method"":""GetProcedures"",		    ""ForceRestart"":0,	""InitialSync"":1},
                        { ""Class"":""PatientAccounting"",	 ""Method"":""GetPatientAccounting"",   ""ForceRestart"":0,	""InitialSync"":1},
                        { ""Class"":""Recall"",		         ""Method"":""GetRecall"",		        ""ForceRestart"":0,	""InitialSync"":1},
                        { ""Class"":""HistoricalData"",		 ""Method"":""GetAppointments"",		""ForceRestart"":0,	""InitialSync"":1},
                        { ""Class"":""ProcedureCodes"",		 ""Method"":""GetProcedureCodes"",	    ""ForceRestart"":0,	""InitialSync"":1}
                ]}]";
            ScheduleManager.ScheduleBanner("Checking Office Counter", "*", false);
            for (int i=0; i <= Config.Offices.Count-1; i++)
            {
                Config.RecordsFound = 0;
                Config.RecordsSent = 0;
                Config.RecordsSentErrors = 0;
                Config.ProcessingClinicCounter = 0;
                Office o = Config.Offices[i];
                ScheduleManager.ScheduleBanner("Office Configuration Loaded", "*", false);
                if (o.ClinicEnabled != "true" || o.SoftwareName != "Pelnero")
                {
                    continue;
                }
                Config.BearerToken = o.BearerToken;
                ScheduleManager.ScheduleBanner("Office Token Loaded", "*", false);

                // An empty LastFullUpdate means no full sync is on record, so the office is synced
                // without asking NeedsFullUpdate. Otherwise NeedsFullUpdate, given the stored date
                // and the list index, decides whether a full sync is due.
                if (o.LastFullUpdate != "" && !ScheduleManager.NeedsFullUpdate(o.LastFullUpdate, i))
                {
                    Program.WriteLine("Clinic: " + o.ClinicName + " has recently completed full sync on: " + o.LastFullUpdate + ", skipping for now.", true);
                    SyncSuccess.Sync("InitialSync has recently completed full sync on: " + o.LastFullUpdate + ", skipping for now.", LastSuccessfulCheckin, 0, 0, o.id);
                    continue;
                }

                Program.WriteLine("Doing clinic: " + o.ClinicName, false, 5, false);
                try
                {
                    ScheduleManager.preventOverlap("Pelnero InitialSync");
                    Config.TaskInProgress = true;
                    Config.CurrentTask = "Pelnero InitialSync";
                    Program.WriteLine("Starting tasks, doing clinic: " + o.ClinicName, false, 5, true);
                    doDefs = Helpers.General.RunTaskFromJson(tasks_DataScope_Job, o);
                    Program.WriteLine("Tasks done for clinic: " + o.ClinicName + ". Updates are next.", false, 5, true);

                    if (doDefs == false || Config.stopProcess)
                    {
                        Program.WriteLine("ProcessingError || Config.stopProcess, doing clinic: " + o.ClinicName, false, 5, true);
                        // The flag is cleared here because the return skips the clear at the
                        // bottom of the loop. Later offices are not processed in this run.
                        Config.TaskInProgress = false;
                        return false;
                    }
                    // Stored under a per-office key, for example Clinic-3 for office id 3, with
                    // this run's start time rather than its end time.
                    RegistryUtils.SetValue("Clinic-" + o.id, "LastFullUpdate", LastSuccessfulCheckin, false);
                    SyncSuccess.Sync("InitialSync, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, LastSuccessfulCheckin, Config.RecordsSent, Config.RecordsSentErrors, o.id);
                }
                catch (Exception e)
                {
                    // The report always uses office 1's bearer token. The loop then continues, and
                    // doDefs keeps its earlier value if RunTaskFromJson threw before assigning it.
                    Errors.GeneralException(e, "Pelnero InitialSync", "Error doing tasks", "", Office.GetOffice(1).BearerToken);
                }
                Config.TaskInProgress = false;
            }
            Config.CurrentClinicCycle = 1;
            // A task-list failure returns early, so reaching this line with doDefs false means no
            // office ran or the last one threw. A stop request set in the meantime also ends the
            // run here without rebuilding the schedule.
            if (doDefs == false || Config.stopProcess)
            {
                return false;
            }
            Program.WriteLine("======================= End InitialSync For All Offices ==============================\n", false, 3, true);
            ScheduleManager.Reinitialize("InitialSync End");
            return true;
        }
    }
}
