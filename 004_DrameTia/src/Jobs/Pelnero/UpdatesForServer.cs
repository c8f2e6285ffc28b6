/*
 * Sends incremental changes for each enabled Pelnero office to the server. For each office it runs
 * a fixed JSON task list through RunTaskFromJson, then, on runs chosen by the shared SyncCounter
 * and LongSyncCounter, it cleans old data and refreshes providers, languages and locations. Both
 * counters are reset inside the loop when those steps run, and each is incremented once per run
 * afterwards. The outcome of the last processed office decides whether a SyncSuccess record is
 * sent.
 */
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using PridaNor;
using PridaNor.Helpers;
using DrameTia.Database.Pelnero;
using DrameTia.Helpers;
using DrameTia.JSONDataSources;
using DrameTia.Settings;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Pelnero
{
    public class UpdatesForServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            try
            {
                // SyncId is stamped with this run's start time before any office is processed.
                Config.SyncId = DateTime.Now;
                ScheduleManager.ScheduleBanner("Sending Updates to Server", "*", false);
                string LastSuccessfulCheckin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Program.WriteLine(string.Format("Started at: {0}", DateTime.Now), false);
                Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);
                var skipSection = RegistryUtils.GetValue("SyncOptions", "SkipSection");
                bool doDefs = false;
                // At ten or more errors the schedule is rebuilt, but this run still goes on to the
                // offices below.
                if (Config.ErrorCount >= 10)
                {
                    ScheduleManager.Reinitialize("UpdatesForServer Config.ErrorCount >= 10");
                }

                // Every entry has InitialSync 0, and definitions, providers, locations and
                // languages are not in the list; the refresh block below covers three of those.
                string tasks_Main_Job = @"[
                    {""NameSpace"":""DrameTia.Database.Pelnero"",""Tasks"":[
                        {""Class"":""Patients"",            ""Method"":""GetPatients"",		     ""ForceRestart"":0,	""InitialSync"":0},
                        {""Class"":""PatientAccounting"",	""Method"":""GetPatientAccounting"", ""ForceRestart"":0,	""InitialSync"":0},
                        {""Class"":""Appointments"",		""Method"":""GetAppointments"",		 ""ForceRestart"":0,	""InitialSync"":0},
                        {""Class"":""Procedures"",		    ""Method"":""GetProcedures"",		 ""ForceRestart"":0,	""InitialSync"":0},
                        {""Class"":""Recall"",		        ""Method"":""GetRecall"",		     ""ForceRestart"":0,	""InitialSync"":0},
                        {""Class"":""HistoricalData"",		""Method"":""GetAppointments"",		 ""ForceRestart"":0,	""InitialSync"":0}
                    ]}]";

                // Decided once per run, so every office gets the cleanup and refresh that the
                // first office's counter reset would otherwise take from the rest.
                bool cleanThisRun = Config.SyncCounter >= 5 || Config.appUptime.Minutes < 5;
                // With SyncCounter at 5 the run cleans, each office resets the counter to 0, and
                // the increment after the loop leaves it at 1, so the next clean comes when it
                // climbs back to 5. LongSyncCounter works the same way with 20. If no office is
                // processed, neither counter is reset and both keep rising.
                bool refreshThisRun = Config.LongSyncCounter >= 20 || Config.appUptime.Minutes < 5;
                for (int i=0; i <= Config.Offices.Count -1; i++)
                {
                    Config.RecordsFound = 0;
                    Config.RecordsSent = 0;
                    Config.RecordsSentErrors = 0;
                    Config.ProcessingClinicCounter = 0;
                    Office o = Config.Offices[i];

                    if (o.ClinicEnabled != "true" || o.SoftwareName != "Pelnero")
                    {
                        continue;
                    }
                    Config.BearerToken = o.BearerToken;
                    try
                    {
                        Program.WriteLine("Starting UpdatesForServer for clinic: " + o.ClinicName, false, 5, true);
                        ScheduleManager.preventOverlap("Pelnero UpdatesForServer");
                        Config.TaskInProgress = true;
                        Config.CurrentTask = "Pelnero UpdatesForServer";

                        // doDefs is overwritten for each office and afterwards only lowered by a
                        // failed clean or refresh. An earlier office's failure is therefore
                        // forgotten when a later office succeeds.
                        doDefs = Helpers.General.RunTaskFromJson(tasks_Main_Job, o);

                        if (cleanThisRun)
                        {
                            Program.WriteLine("Config.SyncCounter=" + Config.SyncCounter + ", Config.appUptime.Minutes=" + Config.appUptime.Minutes, false);
                            // The cleanup is run per office id, so two offices in the same run
                            // each get their own cleanup.
                            bool cleanisGood = CleanOld.CleanIt(false, o.id);
                            if (cleanisGood == false)
                            {
                                doDefs = false;
                                ErrorLogging.ScheduledTaskError("CleanOld.CleanIt", 30, false);
                            }
                            Config.SyncCounter = 0;
                        }
                        // Reference data is refreshed on every 20th run, or under the same uptime
                        // rule, for every office of the run.
                        if (refreshThisRun)
                        {
                            Program.WriteLine("Config.LongSyncCounter=" + Config.LongSyncCounter + ", Config.appUptime.Minutes=" + Config.appUptime.Minutes, false);
                            bool provIsGood = Providers.GetProviders(false, o.id);
                            if (provIsGood == false)
                            {
                                doDefs = false;
                                ErrorLogging.ScheduledTaskError("Providers.GetProviders", 30, false);
                            }
                            bool langIsGood = Languages.GetLanguages(false, o.id);
                            if (langIsGood == false)
                            {
                                doDefs = false;
                                ErrorLogging.ScheduledTaskError("Languages.GetLanguages", 30, false);
                            }
                            bool locIsGood = Locations.GetLocations(false, o.id);
                            if (locIsGood == false)
                            {
                                doDefs = false;
                                ErrorLogging.ScheduledTaskError("Locations.GetLocations", 30, false);
                            }
                            Config.LongSyncCounter = 0;
                        }
                        Thread.Sleep(2000);
                    }
                    catch (Exception firstException)
                    {
                        // An exception ends work on this office only. It is logged, the flag is
                        // cleared and the loop continues after the same two-second pause, with
                        // doDefs left at whatever value it last held.
                        Program.WriteLine("Error doing for loop over clinics on clinic " + o.ClinicName + ".  Error was: " + firstException.Message, true, 5);
                        Config.TaskInProgress = false;
                        Thread.Sleep(2000);
                    }
                    Config.TaskInProgress = false;
                }
                Config.SyncCounter++;
                Config.LongSyncCounter++;

                // The record counts reported below come from the last processed office alone,
                // because they are reset at the start of every office.
                if (doDefs == true)
                {
                    Program.WriteLine("******************************** End UpdatesForServer ************************************", false, 1);
                    SyncSuccess.Sync("updatesforserver, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors + ", Config.SyncCounter=" + Config.SyncCounter + ", Config.appUptime.Minutes=" + Config.appUptime.Minutes, LastSuccessfulCheckin, Config.RecordsSent, Config.RecordsSentErrors);
                }
                else
                {
                    Program.WriteLine("\n******************************** UpdatesForServer Had an Error ************************************\n", false, 1);
                }
            }
            catch (Exception e)
            {
                // An exception outside the office loop, including one from the Reinitialize call
                // above, skips the counter increments and the SyncSuccess report.
                Program.WriteLine("\nOuter error on Pelnero UpdatesForServer. Error: " + e.Message, true, 5);
            }

            return Task.CompletedTask;
        }
    }
}
