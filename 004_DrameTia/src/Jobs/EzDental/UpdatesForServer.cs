/*
 * Sends EzDental changes to the server as a Quartz job, with one pass per enabled office. It first
 * loads fresh DataQuickStore data and saves the appointment index to SQLite. For each office whose
 * ClinicEnabled is "true", it puts the office's bearer token in Config and runs the incremental
 * JSON task list. On some runs it also cleans old data or refreshes providers, languages and
 * locations. The shared Config.SyncCounter and Config.LongSyncCounter, each advanced once per run,
 * decide those extra steps. The outer try turns any exception into a log line instead of letting
 * it reach Quartz.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.EzDental;
using DrameTia.Database.ParseFile;
using DrameTia.Helpers;
using DrameTia.Settings;

namespace DrameTia.Jobs.EzDental
{
    public class UpdatesForServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            try
            {
                Program.WriteLine($"Started test at: {DateTime.Now}");
                // SyncId is stamped once before the office loop, so every office in one run shares
                // the same value.
                Config.SyncId = DateTime.Now;
               
                ScheduleManager.ScheduleBanner("Sending Updates to Server", "*",false);
                string updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Program.WriteLine($"Started at: {DateTime.Now}");
                Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false, 1);
                bool successfullTask;
                try
                {
                    // The registry read sits in its own try, so a failure only writes a log line
                    // and the run carries on.
                    PridaNor.Helpers.RegistryUtils.GetValue("SyncOptions", "SkipSection", "DrameTia.log");
                }
                catch (Exception e)
                {
                    Program.WriteLine("UpdatesForServer Task Execute Error on SkipSection: " + e.Message, true, 3);
                }

                successfullTask = false;
                // From ten errors on, the schedule is rebuilt, but unlike the G4 job this one does
                // not return and goes on to send updates.
                if (Config.ErrorCount >= 10)
                    ScheduleManager.Reinitialize("UpdatesForServer Config.ErrorCount >= 10");
                DataQuickStore.GetFreshData();
                // Appointments from the fresh load are saved to the SQLite index, keyed by
                // AppointmentId, before any office's tasks run.
                SQLiteStorage.SaveIndex(DataQuickStore.appointments, "Appointments", "AppointmentId");
                 
                    // Only Locations runs with InitialSync 1; patients, appointments, procedures
                    // and recall run with InitialSync 0.
                    string tasks = @"[
                    {""NameSpace"":""DrameTia.Database.EzDental"",""Tasks"":[
                            {""Class"":""Locations"",                ""Method"":""GetLocations"",            ""ForceRestart"":0,    ""InitialSync"":1},
                            {""Class"":""Patients"",                ""Method"":""GetPatients"",                ""ForceRestart"":0,    ""InitialSync"":0},
                            {""Class"":""Appointments"",            ""Method"":""GetAppointments"",            ""ForceRestart"":0,    ""InitialSync"":0},
                            {""Class"":""Procedures"",                ""Method"":""GetProcedures"",            ""ForceRestart"":0,    ""InitialSync"":0},
                            {""Class"":""Recall"",                    ""Method"":""GetRecall"",                ""ForceRestart"":0,    ""InitialSync"":0}
                    ]}]";
                foreach (var office in Config.Offices)
                {
                // The record counters and ProcessingClinicCounter restart at zero for each office
                // in the loop.
                Config.RecordsFound = 0;
                Config.RecordsSent = 0;
                Config.RecordsSentErrors = 0;
                Config.ProcessingClinicCounter = 0;

                    // ClinicEnabled is a string compared exactly with "true", so a value such as
                    // "True" or "1" skips the office.
                    if (office.ClinicEnabled == "true")
                    {
                         // The office's token is written to the shared Config before
                         // preventOverlap and the task run for that office.
                         Config.BearerToken = office.BearerToken;
                        try
                        {

                            Program.WriteLine("Starting UpdatesForServer for clinic: " + office.ClinicName, false, 5, true);
                            ScheduleManager.preventOverlap("EzDental UpdatesForServer");
                            Config.TaskInProgress = true;
                            Config.CurrentTask = "EzDental UpdatesForServer";
                            
                            successfullTask = General.RunTaskFromJson(tasks, office);

                            // Cleaning runs when SyncCounter has reached 5 or appUptime.Minutes is
                            // under 5. The counter is reset to 0 here and advanced once after the
                            // loop. Example: a cleaning run leaves it at 1, the next runs see 1,
                            // 2, 3 and 4, and the fifth run after cleaning sees 5 and cleans
                            // again.
                            if (Config.SyncCounter >= 5 || Config.appUptime.Minutes < 5)
                            {
                            // A failed clean marks the run unsuccessful and is logged. UpdateOnly
                            // and SyncCounter are reset whether or not the clean succeeds.
                            if (!CleanOld.CleanIt(false, office.id))
                                {
                                    successfullTask = false;
                                    ErrorLogging.ScheduledTaskError("CleanOld.CleanIt", 30);
                                }
                                DataQuickStore.UpdateOnly = false;
                                Config.SyncCounter = 0;
                            }
                        // The same cycle as the cleaning step, with a threshold of 20. Each of the
                        // three refreshes is checked separately, so one failure neither skips the
                        // others nor stops the counter reset.
                        if (Config.LongSyncCounter >= 20 || Config.appUptime.Minutes < 5)
                        {
                            Program.WriteLine("Config.LongSyncCounter=" + Config.LongSyncCounter + ", Config.appUptime.Minutes=" + Config.appUptime.Minutes);
                            if (!Database.EzDental.Providers.GetProviders(false, office.id))
                            {
                                successfullTask = false;
                                ErrorLogging.ScheduledTaskError("Providers.GetProviders", 30);
                            }
                            if (!Database.EzDental.Languages.GetLanguages(false, office.id))
                            {
                                successfullTask = false;
                                ErrorLogging.ScheduledTaskError("Languages.GetLanguages", 30);
                            }
                            if (!Database.EzDental.Locations.GetLocations(false, office.id))
                            {
                                successfullTask = false;
                                ErrorLogging.ScheduledTaskError("Locations.GetLocations", 30);
                            }
                            Config.LongSyncCounter = 0;
                        }
                        // A 2000 ms pause follows each enabled office's pass. The catch below
                        // pauses the same way.
                        Thread.Sleep(2000);
                        }
                        catch (Exception e)
                        {
                            // An exception ends only this office's pass; the flag is cleared and
                            // the loop moves on to the next office.
                            Config.TaskInProgress = false;
                            Program.WriteLine("Error doing for loop over clinics on clinic " + office.ClinicName + ".  Error was: " + e.Message, true, 5);
                            Thread.Sleep(2000);
                        }
                        Config.TaskInProgress = false;
                }
                
                }
                // Both counters advance once per run, not once per office.
                Config.SyncCounter++;
                Config.LongSyncCounter++;
                if (successfullTask)
                {
                    SyncSuccess.Sync("updatesforserver, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, updateTime, Config.RecordsSent, Config.RecordsSentErrors, 1, null);
                    Program.WriteLine("******************************** End UpdatesForServer ************************************");
                }
                else
                {
                    Program.WriteLine("\n******************************** UpdatesForServer Had an Error ************************************\n");                    
                }
            }
            catch (Exception e)
            {
                // Only the message is logged here, with no stack trace.
                Program.WriteLine("\nError With EzDental UpdateForServer\nError: " + e.Message);
            }
            return Task.CompletedTask;
        }
    }
}
