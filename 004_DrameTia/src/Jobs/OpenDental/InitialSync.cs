/*
 * Runs a full sync of each enabled OpenDental clinic. Execute calls JobTasks, which clears every
 * scheduled job and skips clinics whose stored LastFullUpdate ScheduleManager.NeedsFullUpdate
 * judges recent. For the rest it hands a JSON task list to Helpers.General.RunTaskFromJson, then
 * saves the new LastFullUpdate and reports the shared Config record counters through SyncSuccess.
 * A failed task list or Config.stopProcess aborts all remaining clinics. GetRawDataPath then
 * stores the database data directory as each processed clinic's RawDataPath when none is stored
 * yet, and the scheduler is rebuilt through ScheduleManager.Reinitialize.
 */
using Newtonsoft.Json.Linq;
using Quartz;
using PridaNor.ConfigFileManagement;
using PridaNor.Helpers;
using DrameTia.Database.OpenDental;
using DrameTia.Helpers;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.OpenDental
{
    public class InitialSync : IJob
    {
        public static Tuple<Version, int, string> PMSVersion;

        public virtual Task Execute(IJobExecutionContext context)
        {
            try
            {
                string nowString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // JobTasks' result is ignored here and Reinitialize is called regardless, so on
                // success the scheduler is reinitialized both here and at the end of JobTasks. An
                // exception thrown out of JobTasks skips this call and is only written to the
                // console.
                JobTasks();

                ScheduleManager.Reinitialize("InitialSync End");
            }
            catch(Exception thisException)
            {
                Console.WriteLine(thisException);
            }

            return Task.CompletedTask;
        }

        public static bool JobTasks()
        {
            string nowString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // All jobs are removed before any work starts, so the regular schedule stays cleared
            // until a Reinitialize call; a false return from JobTasks still reaches the one in
            // Execute.
            ScheduleManager.RemoveAllJobs("OpenDental InitialSync");
            ScheduleManager.ScheduleBanner("InitialSync", "*", true);

            Config.SyncId = DateTime.Now;
            // Stays false when no clinic reaches the task list (none enabled, none on OpenDental,
            // or all recently synced), making JobTasks return false at the end; otherwise it holds
            // the result of the last clinic run.
            bool Process = false;

            // Each entry names a class and method in the given namespace plus flags read by
            // RunTaskFromJson. InitialSync is 0 only for UserQueries, and IgnoreErrors is set on
            // the last four entries.
            string jsonTasks = @"[
                    {""NameSpace"":""DrameTia.Database.OpenDental"",""Tasks"":[
                    {""Class"":""Definitions"",         ""Method"":""GetDefinitions"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Providers"",           ""Method"":""GetProviders"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Locations"",           ""Method"":""GetLocations"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Languages"",           ""Method"":""GetLanguages"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Users"",               ""Method"":""GetUsers"",		     ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Patients"",            ""Method"":""GetPatients"",		     ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Appointments"",		""Method"":""GetAppointments"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""PatientAccounting"",	""Method"":""GetPatientAccounting"", ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Procedures"",		    ""Method"":""GetProcedures"",		 ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""Recall"",		        ""Method"":""GetRecall"",		     ""ForceRestart"":0,	""InitialSync"":1},
                    {""Class"":""HistoricalData"",		""Method"":""GetAppointments"",		 ""ForceRestart"":0,	""InitialSync"":1, ""IgnoreErrors"":1},
                    {""Class"":""ProcedureCodes"",		""Method"":""GetProcedureCodes"",	 ""ForceRestart"":0,	""InitialSync"":1, ""IgnoreErrors"":1},
                    {""Class"":""TreatmentPlans"",		""Method"":""GetTreatmentPlans"",	 ""ForceRestart"":0,	""InitialSync"":1, ""IgnoreErrors"":1},
                    {""Class"":""UserQueries"",		    ""Method"":""GetUserQueries"",		 ""ForceRestart"":0,	""InitialSync"":0, ""IgnoreErrors"":1}
                ]}]";

            for (int i = 0; i < Config.Offices.Count; i++)
            {
                // The shared counters are zeroed for each clinic, so the SyncSuccess message below
                // reports only this clinic's numbers.
                Config.RecordsFound = 0;
                Config.RecordsSent = 0;
                Config.RecordsSentErrors = 0;
                Config.ProcessingClinicCounter = 0;
                Settings.Office office = Config.Offices[i];

                if (office.ClinicEnabled != "true")
                    continue;

                if (office.SoftwareName != "OpenDental")
                    continue;

                //-- Since this can be a sheavy process, we make sure it doesn't overlap.
                if (office.LastFullUpdate != "" && ScheduleManager.NeedsFullUpdate(office.LastFullUpdate, i) == false)
                {
                    // Reached only when a previous full sync is stored and NeedsFullUpdate says it
                    // is still recent; an empty LastFullUpdate always takes the else branch.
                    Program.WriteLine("Clinic: " + office.ClinicName + " has recently completed full sync on: " + office.LastFullUpdate + ", skipping for now.", true);
                    SyncSuccess.Sync("InitialSync has recently completed full sync on: " + office.LastFullUpdate + ", skipping for now.", nowString, 0, 0, office.id, null);
                }
                else
                {
                    // Tells the server a sync is starting, sent with this clinic's bearer token.
                    PridaNor.Http.Post.PostMessage(PridaNor.BasicInfo.ServerUrl + "/api/connector/officeinfo", "{\"data\": [{\"Message\":\"Starting InitialSync\",\"type\":\"Success\"}]}", office.BearerToken, "PridaNor.log");
                    Program.WriteLine("Doing clinic: " + office.ClinicName, false, 5);

                    try
                    {
                        // Called before TaskInProgress and CurrentTask are set for this sync.
                        ScheduleManager.preventOverlap("OpenDental InitialSync");
                        Config.TaskInProgress = true;
                        Config.CurrentTask = "OpenDental InitialSync";

                        Program.WriteLine("Starting tasks, doing clinic: " + office.ClinicName, false, 5, true);
                        Process = Helpers.General.RunTaskFromJson(jsonTasks, office);
                        Program.WriteLine("Tasks done for clinic: " + office.ClinicName + ". Updates are next.", false, 5, true);

                        // A failed task list or a stop request leaves JobTasks at once: later
                        // clinics are not processed, this clinic gets no LastFullUpdate, success
                        // record or GetRawDataPath call, and CurrentClinicCycle is not reset.
                        // TaskInProgress is cleared first because the return bypasses the reset
                        // after the try block.
                        if (Process == false || Config.stopProcess == true) { Program.WriteLine("ProcessingError || Config.stopProcess, doing clinic: " + office.ClinicName, false, 5, true); Config.TaskInProgress = false; return false; }
                        // Written only after a successful run, so a failed or stopped clinic keeps
                        // its previous LastFullUpdate.
                        RegistryUtils.SetValue("Clinic-" + office.id.ToString(), "LastFullUpdate", nowString, false, "PridaNor.log");

                        SyncSuccess.Sync("InitialSync, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, nowString, Config.RecordsSent, Config.RecordsSentErrors, office.id, null);
                    }
                    catch (Exception thisException)
                    {
                        // Reported with office 1's bearer token whichever clinic failed; the loop
                        // then carries on to GetRawDataPath and the next clinic.
                        PridaNor.Errors.GeneralException(thisException, "OpenDental InitialSync", "Error doing tasks", "", Settings.Office.GetOffice(1).BearerToken, "DrameTia.log");
                    }


                    Config.TaskInProgress = false;

                    try
                    {
                        // Runs for every clinic that reached the sync branch, even if its tasks
                        // threw; its own failure is logged and does not stop the loop.
                        GetRawDataPath(office.id);
                    }
                    catch (Exception thisException)
                    {
                        PridaNor.Errors.GeneralException(thisException, "OpenDental InitialSync", "Error GetRawDataPath", "", Settings.Office.GetOffice(1).BearerToken, "DrameTia.log");
                    }
                }
            }

            // Reached only when no clinic took the early return inside the loop.
            Config.CurrentClinicCycle = 1;

            // Only the Process value of the last clinic run is checked here, since each clinic
            // overwrites it.
            if (Process == false || Config.stopProcess == true)
            {
                return false;
            }

            Program.WriteLine("======================= End InitialSync For All Offices ==============================\n", false, 3, true);


            ScheduleManager.Reinitialize("InitialSync End");
            return true;
        }

        /// <summary>
        /// Asks the database server for its data directory and stores it as the clinic's
        /// RawDataPath, but only when no RawDataPath is stored yet. Both catch layers only log, so
        /// no exception reaches the caller.
        /// </summary>
        public static void GetRawDataPath(int OfficeId)
        {
            try
            {
                if (String.IsNullOrEmpty(RegistryUtils.GetValue("Clinic-" + OfficeId.ToString(), "RawDataPath", "DrameTia.log")))
                {
                    try
                    {
                        // "Show global variables" with variable_name "datadir" is a MySQL-family
                        // server query; the result comes back as a string that is parsed as a JSON
                        // array.
                        string res1 = DataConnection.ExecuteQuery("Show global variables where variable_name = \"datadir\"", 1, "datadir", null, true, false);
                        dynamic jsonObject = JArray.Parse(res1);

                        string datadir = @jsonObject[0].Value;
                        // The registry entry was empty to reach this point, so any non-empty
                        // datadir is written. It goes through ConfigurationINI under the same
                        // "Clinic-{id}" section and RawDataPath key.
                        if (RegistryUtils.GetValue("Clinic-" + OfficeId.ToString(), "RawDataPath", "DrameTia.log") != datadir && !String.IsNullOrEmpty(datadir))
                        {
                            ConfigurationINI.ChangeConfigOption("Clinic-" + OfficeId.ToString(), "RawDataPath", datadir, "DrameTia.log", false);
                        }
                    }
                    catch (Exception thisException)
                    {
                        Program.WriteLine("Error OpenDental Finding RawDataPath. Error: " + thisException.Message, true);
                    }
                }
            }
            catch(Exception thisException)
            {
                PridaNor.Log.WriteLine(DateTime.Now + " [Error] Error GetRawDataPath: " + thisException.Message, true, 1, "PridaNor.log", false);
            }
        }
    }
}
