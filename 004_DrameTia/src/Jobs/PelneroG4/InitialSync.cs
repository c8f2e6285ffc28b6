/*
 * Performs the full Pelnero G4 initial load as a Quartz job. It waits for the shared
 * Config.TaskInProgress flag, removes the scheduled jobs and zeroes the record counters. It calls
 * Office.GetOffice(1), loads fresh DataQuickStore data and passes an eleven-row task table to
 * General.RunTaskList under the G4 namespace. Each of the three returns clears the flag and calls
 * ScheduleManager.Reinitialize to rebuild the removed schedule. Only a successful run without a
 * stop request writes a success record with the found, sent and error counts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.Pelnero.G4;
using DrameTia.Helpers;
using DrameTia.Settings;

namespace DrameTia.Jobs.PelneroG4
{
    public class InitialSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress)
                Thread.Sleep(Config.ShortWait);

            ScheduleManager.RemoveAllJobs("PelneroG4 AppointmentsSync");

            Config.TaskInProgress = true;
            Config.CurrentTask = "Pelnero G4 InitialSync";
            ScheduleManager.ScheduleBanner("InitialSync", "*", true);
            string updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The counters are zeroed because the success record reads them back after the task
            // run.
            Config.RecordsFound = 0;
            Config.RecordsSent = 0;
            Config.RecordsSentErrors = 0;
            Office.GetOffice(1);
            DataQuickStore.GetFreshData();

            // The table has eleven rows and one column; each cell is a four-string array. The
            // strings are the class name, the method name, a third string that is empty for the
            // four reference tables and "true" for the rest, and "false". Unlike the EzDental
            // list, PatientAccounting comes before Appointments. The HistoricalData row names
            // GetAppointments.
            Array[,] tasks =
            {
                {
                    new[]
                    {
                        "Definitions", "GetDefinitions" ,""
                        , "false"
                    }
                },
                {
                    new[]
                    {
                        "Providers", "GetProviders",""
                        , "false"
                    }
                },
                {
                    new[]
                    {
                        "Locations", "GetLocations",""
                        , "false"
                    }
                },
                {
                    new[]
                    {
                        "Languages", "GetLanguages",""
                        , "false"
                    }
                },
                {
                    new[]
                    {
                        "Patients", "GetPatients","true"
                        , "false"
                    }
                },
                {
                    new[]
                    {
                        "PatientAccounting", "GetPatientAccounting","true"
                        , "false"
                    }
                },
                {
                    new[]
                    {
                        "Appointments", "GetAppointments","true"
                        , "false"
                    }
                },
                {
                    new[]
                    {
                        "Procedures", "GetProcedures","true"
                        , "false"
                    }
                },

                {
                    new[]
                    {
                        "Recall", "GetRecall","true"
                        , "false"
                    }
                },

                {
                    new[]
                    {
                        "ProcedureCodes", "GetProcedures","true"
                        , "false"
                    }
                },
                {
                    new[]
                    {
                        "HistoricalData", "GetAppointments"
                        , "true","false"
                    }
                }
            };
            // On failure or a stop request the flag is cleared and the schedule removed above is
            // rebuilt.
            if (!General.RunTaskList("DrameTia.Database.Pelnero.G4", tasks))
            {
                Config.TaskInProgress = false;
                ScheduleManager.Reinitialize("InitialSync End");
                return Task.CompletedTask;
            }

            if (Config.stopProcess)
            {
                Config.TaskInProgress = false;
                ScheduleManager.Reinitialize("InitialSync End");
                return Task.CompletedTask;
            }
            // On this path the schedule is rebuilt before the flag is cleared, the reverse of the
            // order used in the two early returns.
            SyncSuccess.Sync("InitialSync, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, updateTime, Config.RecordsSent, Config.RecordsSentErrors, 1, null); 
            Program.WriteLine(" ======================= End InitialSync ==============================");
            ScheduleManager.Reinitialize("InitialSync End");
            Config.TaskInProgress = false;
            return Task.CompletedTask;
        }
    }
}
