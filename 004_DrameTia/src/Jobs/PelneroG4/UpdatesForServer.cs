/*
 * Sends Pelnero G4 changes to the server as a Quartz job, taking its turn through the shared
 * Config.TaskInProgress flag. It reloads config, zeroes the record counters, then runs patients,
 * appointments and procedures through General.RunTaskList. On some runs it also cleans old data,
 * runs a periodic task table, or refreshes providers, languages and locations. The shared
 * Config.SyncCounter and Config.LongSyncCounter decide those extra steps. Each return clears the
 * flag, and a completed run writes a success record with the counts.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.Pelnero.G4;
using DrameTia.Helpers;
using DrameTia.Settings;

namespace DrameTia.Jobs.PelneroG4
{
    public class UpdatesForServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress)
                System.Threading.Thread.Sleep(Config.ShortWait);
            Config.TaskInProgress = true; 
            Config.CurrentTask = "Pelnero G4 UpdatesForServer";
            // GetConfig(false) is called only after this job holds the flag, so it never runs
            // while another job that uses the flag is running.
            Config.GetConfig(false);
            
            ScheduleManager.ScheduleBanner("Sending Updates to Server", "*", false);
            string updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Config.RecordsFound = 0;
            Config.RecordsSent = 0;
            Config.RecordsSentErrors = 0;
            Program.WriteLine($"G4 UpdatesForServer Started at: {DateTime.Now}");
            Program.WriteLine("UpdatesForServer Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false, 1);
            // From ten errors on, the job rebuilds the schedule and returns.
            if (Config.ErrorCount >= 10)
            {
                Program.WriteLine("UpdatesForServer Config.ErrorCount >= 10. Reinitializing");
                Config.TaskInProgress = false;
                ScheduleManager.Reinitialize("UpdatesForServer Config.ErrorCount >= 10");
                return Task.CompletedTask;
            }
            DataQuickStore.GetFreshData();
            // All three rows carry "false" as the third string, where the initial sync uses
            // "true".
            Array[,] tasks =
            {
                {
                    new[]
                    {
                        "Patients", "GetPatients","false"
                        , "false"
                    }
                },
                {
                    new[]
                    {
                        "Appointments", "GetAppointments","false"
                        , "false"
                    }
                },
                {
                    new[]
                    {
                        "Procedures", "GetProcedures","false"
                        , "false"
                    }
                }
            };
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // A failed run or a stop request returns before the counters are incremented and
            // without a success record, so the next run sees the same SyncCounter value.
            if (!General.RunTaskList("DrameTia.Database.Pelnero.G4", tasks) || Config.stopProcess)
            {
                Program.WriteLine("UpdatesForServer !SuccessfullTask || Config.stopProcess. Returning Early");
                Config.TaskInProgress = false;
                return Task.CompletedTask;
            }         
            // The outer test passes when SyncCounter is a multiple of 5, zero included, or when
            // appUptime.Minutes is under 10. Example: counter values 0, 5, 10, 15 and 20 trigger a
            // clean. At 20 the periodic table also runs and the counter resets to 0, and the
            // increment below then leaves it at 1.
            if (Config.SyncCounter % 5 == 0 || Config.appUptime.Minutes < 10)
            {
                if (!CleanOld.CleanIt())
                    ErrorLogging.ScheduledTaskError("CleanOld.CleanIt", 30);
                if (Config.SyncCounter >= 20)
                {
                    // The periodic table runs PatientAccounting, ProcedureCodes, Recall and
                    // HistoricalData. The counters are not zeroed after the first task list, so
                    // the periodic record and the final record both show the totals built up so
                    // far in this run.
                    tasks = new Array[,]
                    {
						{
							new[]
							{
								"PatientAccounting", "GetPatientAccounting","false"
								, "false"
							}
						},
                        {
                        new[]
                        {
                            "ProcedureCodes", "GetProcedures","false"
                            , "false"
                        }
                        },
                        {
                        new[]
                        {
                            "Recall", "GetRecall","false"
                            , "false"
                        }
                        },
                        {
                        new[]
                        {
                            "HistoricalData", "GetAppointments","false"
                            , "false"
                        }
                        },
					};
                    General.RunTaskList("DrameTia.Database.Pelnero.G4", tasks);
                    SyncSuccess.Sync("updatesforserver periodic update, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, updateTime, Config.RecordsSent, Config.RecordsSentErrors, 1, null);
                    Config.SyncCounter = 0;
                }
                
                  
                // LongSyncCounter is tested only inside the outer branch, so the reference refresh
                // waits for a run that also passes the SyncCounter or uptime test. Each of the
                // three calls is logged separately when it fails.
                if (Config.LongSyncCounter >= 20)
                {
                    Program.WriteLine("Config.LongSyncCounter=" + Config.LongSyncCounter + ", Config.appUptime.Minutes=" + Config.appUptime.Minutes);
                    if (!Providers.GetProviders())
                        ErrorLogging.ScheduledTaskError("Providers.GetProviders", 30);
                    if (!Languages.GetLanguages())
                        ErrorLogging.ScheduledTaskError("Languages.GetLanguages", 30);
                    if (!Locations.GetLocations())
                        ErrorLogging.ScheduledTaskError("Locations.GetLocations", 30);

                    Config.LongSyncCounter = 0;
                }
            }
            Config.SyncCounter++;
            Config.LongSyncCounter++;
            sw.Stop();
            var timeSpan = sw.Elapsed;
            SyncSuccess.Sync("updatesforserver, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, updateTime, Config.RecordsSent, Config.RecordsSentErrors, 1, null);
            Program.WriteLine("Finished and set LastUpdate to: " + Scheduling.LastUpdate);
            Program.WriteLine("******************************** End UpdatesForServer ************************************");
            Config.TaskInProgress = false;
            return Task.CompletedTask;
        }
    }
}
