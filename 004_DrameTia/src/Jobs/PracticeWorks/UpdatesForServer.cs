/*
 * Runs the incremental PracticeWorks push for every enabled PracticeWorks clinic. Patients,
 * appointments, procedures and recall go through RunTaskFromJson, followed by a per-clinic success
 * record. Two shared counters, each raised once per run after all clinics, gate heavier work:
 * Config.SyncCounter triggers CleanOld.CleanIt, and Config.LongSyncCounter triggers provider,
 * language and location pulls. Both also trigger while app uptime's minutes are low. A failing
 * clinic is logged but does not stop the loop. Exceptions outside the per-clinic handler are
 * caught and logged, so the job returns a completed task.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using PridaNor;
using DrameTia.Database.PracticeWorks;
using DrameTia.Settings;

namespace DrameTia.Jobs.PracticeWorks
{
    public class UpdatesForServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            try
            {
                Program.WriteLine(" UpdatesForServer: execute", true);
                string syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                ScheduleManager.ScheduleBanner("UpdatesForServer", "*", true);

                // This is to ensure a new cycle of records is updated.
                Config.SyncId = DateTime.Now;
                bool tasksSucceeded = false;

                // Four entries, all with InitialSync 0, unlike the twelve-entry InitialSync list.
                string tasksAndMethods = @"[
                    {""NameSpace"":""DrameTia.Database.PracticeWorks"",""Tasks"":[
                    {""Class"":""Patients"",            ""Method"":""GetPatients"",		     ""ForceRestart"":0,	""InitialSync"":0},
                    {""Class"":""Appointments"",		""Method"":""GetAppointments"",		 ""ForceRestart"":0,	""InitialSync"":0},
                    {""Class"":""Procedures"",		    ""Method"":""GetProcedures"",		 ""ForceRestart"":0,	""InitialSync"":0},
                    {""Class"":""Recall"",		        ""Method"":""GetRecall"",		     ""ForceRestart"":0,	""InitialSync"":0}
                ]}]";

                for (int i = 0; i <= Config.Offices.Count - 1; i++)
                {
                    // Reset per office so each clinic's success record reports only its own
                    // counts.
                    Config.RecordsFound = 0;
                    Config.RecordsSent = 0;
                    Config.RecordsSentErrors = 0;
                    Config.ProcessingClinicCounter = 0;

                    Office office = Config.Offices[i];

                    if (office.ClinicEnabled == "true" && office.SoftwareName == "PracticeWorks")
                    {
                        Program.WriteLine("Doing clinic: " + office.ClinicName, false, 5);
                        try
                        {
                            ScheduleManager.preventOverlap("PracticeWorks UpdatesForServer");

                            Config.TaskInProgress = true;
                            Config.CurrentTask = "PracticeWorks UpdatesForServer";

                            Program.WriteLine("Starting tasks, doing clinic: " + office.ClinicName, false, 5, true);

                            tasksSucceeded = DrameTia.Helpers.General.RunTaskFromJson(tasksAndMethods, office);

                            Program.WriteLine("Tasks done for clinic: " + office.ClinicName + ". Updates are next.", false, 5, true);

                            // Failure or a stop request is only logged here. The success record,
                            // cleanup and reference pulls below still run for this clinic, and the
                            // loop continues.
                            if (!tasksSucceeded || Config.stopProcess)
                            {
                                Program.WriteLine("ProcessingError || Config.stopProcess, doing clinic: " + office.ClinicName, false, 5, true);
                            }

                            SyncSuccess.Sync("UpdatesForServer, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, syncLocalTime, Config.RecordsSent, Config.RecordsSentErrors, office.id);

                            Config.TaskInProgress = false;

                            // Minutes is the minutes component of the TimeSpan, from 0 to 59, so
                            // an uptime of 1 h 10 min gives 10 and also passes the < 15 test.
                            if (Config.SyncCounter >= 5 || Config.appUptime.Minutes < 15)
                            {
                                try
                                {
                                    Office office2 = Config.Offices[i];
                                    // This record is written without office.id, unlike the
                                    // per-clinic record above.
                                    SyncSuccess.Sync("Cleaning Data For: " + office2.ClinicName + ", " + office2.ReferenceId + ", " + office2.id, syncLocalTime, Config.RecordsSent, Config.RecordsSentErrors);
                                    if (!DrameTia.Database.PracticeWorks.CleanOld.CleanIt(false, office2.id))
                                    {
                                        tasksSucceeded = false;
                                        ErrorLogging.ScheduledTaskError("CleanOld.CleanIt");
                                    }
                                }
                                catch(Exception ex)
                                {
                                    Program.WriteLine("\n CleanOffice Had an Error: " + ex.Message, false);
                                }

                                // Reset inside the loop, so when the counter reaches 5 only the
                                // first clinic processed in that run cleans, unless the uptime
                                // test holds for later clinics.
                                Config.SyncCounter = 0;
                            }


                            // Because the counter rises once per run, this fires once it has
                            // reached 20, for the first clinic processed, and for any clinic
                            // reached while appUptime.Minutes is under 5.
                            if (Config.LongSyncCounter >= 20 || Config.appUptime.Minutes < 5)
                            {
                                Program.WriteLine("Config.LongSyncCounter=" + Config.LongSyncCounter + ", Config.appUptime.Minutes=" + Config.appUptime.Minutes, false);

                                // Each pull passes false and the office id. A false result is
                                // logged and clears tasksSucceeded, but the remaining pulls still
                                // run.
                                if (!DrameTia.Database.PracticeWorks.Providers.GetProviders(false, office.id)) { tasksSucceeded = false; ErrorLogging.ScheduledTaskError("Providers.GetProviders"); }
                                if (!DrameTia.Database.PracticeWorks.Languages.GetLanguages(false, office.id)) { tasksSucceeded = false; ErrorLogging.ScheduledTaskError("Languages.GetLanguages"); }
                                if (!DrameTia.Database.PracticeWorks.Locations.GetLocations(false, office.id)) { tasksSucceeded = false; ErrorLogging.ScheduledTaskError("Locations.GetLocations"); }

                                Config.LongSyncCounter = 0;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logged with office 1's bearer token; the flag is then cleared and
                            // the loop goes on to the next clinic.
                            Errors.GeneralException(ex, "PracticeWorks UpdatesForServer", "Error doing tasks", "", Office.GetOffice(1).BearerToken, DrameTia.Settings.Helper.LogPath);
                        }
                        Config.TaskInProgress = false;
                    }
                }


                Config.CurrentClinicCycle = 1;
                // Raised once per run, after all clinics, whether or not any clinic was processed.
                Config.LongSyncCounter++;
                Config.SyncCounter++;

                Program.WriteLine("======================= End UpdatesForServer For All Offices =======================\n", false, 3, true);
            }
            catch (Exception ex)
            {
                // Catches anything outside the per-clinic handler and logs only its message.
                Program.WriteLine("Error executing UpdatesForServer: " + ex.Message, false);
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
