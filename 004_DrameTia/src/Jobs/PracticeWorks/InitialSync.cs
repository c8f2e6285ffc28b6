/*
 * Runs a full PracticeWorks sync for each enabled PracticeWorks clinic in Config.Offices, using a
 * JSON task list that RunTaskFromJson executes per office. The Quartz entry point only calls
 * JobTasks, which can also be called directly and reports success as a bool. A clinic is skipped
 * when its LastFullUpdate is set and NeedsFullUpdate says it is not due. Otherwise its tasks run,
 * and on success the clinic's LastFullUpdate registry value and a per-clinic success record are
 * written. A failed or stopped clinic ends the loop at once. An exception is logged and the loop
 * moves on.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using PridaNor;
using PridaNor.Helpers;
using DrameTia;
using DrameTia.Database.PracticeWorks;
using DrameTia.Helpers;
using DrameTia.Settings;

namespace DrameTia.Jobs.PracticeWorks
{
    public class InitialSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            try
            {
                string syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // Reinitialize runs here after any JobTasks return, including false, so the
                // schedule is rebuilt even when a clinic failed.
                JobTasks();

                ScheduleManager.Reinitialize("InitialSync End");
            }
            catch (Exception ex)
            {
                // Exceptions escaping JobTasks are only written to the console, and the method
                // still returns a completed task.
                Console.WriteLine(ex);
            }



            return System.Threading.Tasks.Task.CompletedTask;
        }
        /// <summary>
        /// Returns false when no clinic was processed: if every clinic is skipped as recently
        /// synced, or none is an enabled PracticeWorks clinic, tasksSucceeded stays false. In that
        /// case the final Reinitialize is skipped. It also returns false as soon as one clinic's
        /// tasks fail or a stop is requested. Otherwise it returns true after rebuilding the
        /// schedule.
        /// </summary>
        public static bool JobTasks()
        {
            string syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            ScheduleManager.RemoveAllJobs("PracticeWorks InitialSync");
            ScheduleManager.ScheduleBanner("InitialSync", "*", true);

            // This is to ensure a new cycle of records is updated.
            Config.SyncId = DateTime.Now;
            bool tasksSucceeded = false;


            // Twelve entries run in order. Unlike the Eaglesoft list, this one includes Users and
            // places ProcedureCodes second.
            string tasksAndMethods = @"[
                    {""NameSpace"":""DrameTia.Database.PracticeWorks"",""Tasks"":[
                    {""Class"":""Definitions"",         ""Method"":""GetDefinitions"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""ProcedureCodes"",		""Method"":""GetProcedureCodes"",	 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Providers"",           ""Method"":""GetProviders"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Locations"",           ""Method"":""GetLocations"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Languages"",           ""Method"":""GetLanguages"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Users"",               ""Method"":""GetUsers"",		     ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Patients"",            ""Method"":""GetPatients"",		     ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Appointments"",		""Method"":""GetAppointments"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""PatientAccounting"",	""Method"":""GetPatientAccounting"", ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Procedures"",		    ""Method"":""GetProcedures"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Recall"",		        ""Method"":""GetRecall"",		     ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""HistoricalData"",		""Method"":""GetAppointments"",		 ""ForceRestart"":0,	""InitialSync"":1}
                ]}]";

            // i is the office's position in Config.Offices and is passed to NeedsFullUpdate along
            // with that clinic's last full update.
            for (int i = 0; i <= Config.Offices.Count - 1; i++)
            {

                // Shared counters are reset before every office, including ones then skipped, so
                // each success record reports a single clinic.
                Config.RecordsFound = 0;
                Config.RecordsSent = 0;
                Config.RecordsSentErrors = 0;
                Config.ProcessingClinicCounter = 0;

                Office office = Config.Offices[i];

                // Both are exact, case-sensitive string comparisons, so "True" or "practiceworks"
                // would not match.
                if (office.ClinicEnabled == "true" && office.SoftwareName == "PracticeWorks")
                {

                    // An empty LastFullUpdate bypasses the NeedsFullUpdate check, so that clinic
                    // is always synced.
                    if (office.LastFullUpdate != "")
                    {
                        if (!ScheduleManager.NeedsFullUpdate(office.LastFullUpdate, i))
                        {
                            Program.WriteLine("Clinic: " + office.ClinicName + " has recently completed full sync on: " + office.LastFullUpdate + ", skipping for now.");
                            // The skip is still recorded against this office's id, with zero sent
                            // and error counts.
                            SyncSuccess.Sync("InitialSync has recently completed full sync on: " + office.LastFullUpdate + ", skipping for now.", syncLocalTime, 0, 0, office.id);

                            continue;
                        }
                    }
                    Program.WriteLine("Doing clinic: " + office.ClinicName, false, 5);
                    try
                    {
                        ScheduleManager.preventOverlap("PracticeWorks InitialSync");

                        Config.TaskInProgress = true;
                        Config.CurrentTask = "PracticeWorks InitialSync";

                        Program.WriteLine("Starting tasks, doing clinic: " + office.ClinicName, false, 5, true);

                        // Overwritten for each clinic, so after the loop it holds the result of
                        // the last clinic whose RunTaskFromJson call returned.
                        tasksSucceeded = Helpers.General.RunTaskFromJson(tasksAndMethods, office);

                        Program.WriteLine("Tasks done for clinic: " + office.ClinicName + ". Updates are next.", false, 5, true);

                        if (!tasksSucceeded || Config.stopProcess)
                        {
                            Program.WriteLine("ProcessingError || Config.stopProcess, doing clinic: " + office.ClinicName, false, 5, true);
                            // Later clinics are left for the next run.
                            Config.TaskInProgress = false;
                            return false;
                        }

                        // Written only after this clinic's tasks succeed, keyed per clinic as
                        // Clinic-{id} with the run's start time; a failed or throwing clinic keeps
                        // its previous value.
                        RegistryUtils.SetValue("Clinic-" + office.id, "LastFullUpdate", syncLocalTime, false, Helper.PridaNorLogPath);
                        SyncSuccess.Sync("InitialSync, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, syncLocalTime, Config.RecordsSent, Config.RecordsSentErrors, office.id);
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged with office 1's bearer token, and the loop
                        // continues with the next clinic without writing this clinic's registry
                        // value or success record.
                        Errors.GeneralException(ex, "PracticeWorks InitialSync", "Error doing tasks", "", Office.GetOffice(1).BearerToken, Helper.LogPath);
                    }

                    // Cleared after each processed clinic, whether its tasks finished or threw.
                    Config.TaskInProgress = false;

                }
            }
            Config.CurrentClinicCycle = 1;

            // Suppose there are two enabled clinics. The first succeeds and the second throws
            // inside RunTaskFromJson. tasksSucceeded keeps the true from the first clinic, so the
            // method still reports success.
            if (!tasksSucceeded)
                return false;

            if (Config.stopProcess)
                return false;

            Program.WriteLine("======================= End InitialSync For All Offices ==============================\n", false, 3, true);
            ScheduleManager.Reinitialize("InitialSync End");

            return true;
        }

    }
}
