/*
 * Runs one incremental sync pass for the offices of one software kind. Each enabled office of that
 * kind has its task list run through General.RunTaskFromJson. The CleanOld task, and the provider,
 * language and location tasks, are added when their counters are due or appUptime.Minutes is under
 * 5. Task and TaskList build the JSON that RunTaskFromJson reads. Success is reported once, after
 * all offices.
 */
using DrameTia.Settings;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs
{
    /// <summary>
    /// The incremental sync of the kinds whose jobs share it (Eaglesoft, Dolphin), as the other
    /// kinds run theirs: each enabled office's task list, CleanOld every fifth run, providers,
    /// languages and locations every twentieth.
    /// </summary>
    internal static class KindUpdatesForServer
    {
        public static Task Run(string kind, string tasks)
        {
            try
            {
                Config.SyncId = DateTime.Now;
                ScheduleManager.ScheduleBanner("Sending Updates to Server", "*", false);
                string LastSuccessfulCheckin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                bool tasksSucceeded = false;
                // At ten or more counted errors, the schedule is reinitialized before any office
                // runs.
                if (Config.ErrorCount >= 10)
                {
                    ScheduleManager.Reinitialize("UpdatesForServer Config.ErrorCount >= 10");
                }

                foreach (Office o in Config.Offices)
                {
                    // The counters restart at each office in the list, whether or not it matches
                    // the kind.
                    Config.RecordsFound = 0;
                    Config.RecordsSent = 0;
                    Config.RecordsSentErrors = 0;
                    if (o.ClinicEnabled != "true" || o.SoftwareName != kind)
                    {
                        continue;
                    }
                    Config.BearerToken = o.BearerToken;
                    ScheduleManager.preventOverlap(kind + " UpdatesForServer");
                    Config.TaskInProgress = true;
                    Config.CurrentTask = kind + " UpdatesForServer";
                    // Assigned rather than combined, so the value checked after the loop is that
                    // of the last matching office.
                    tasksSucceeded = Helpers.General.RunTaskFromJson(TaskList(kind, tasks), o);

                    // CleanOld runs when five or more passes have counted since its last run, or
                    // while appUptime.Minutes is under 5. A failure marks the pass failed and
                    // waits 30 s.
                    if (Config.SyncCounter >= 5 || Config.appUptime.Minutes < 5)
                    {
                        if (!Helpers.General.RunTaskFromJson(TaskList(kind, Task("CleanOld", "CleanIt")), o)) { tasksSucceeded = false; ErrorLogging.ScheduledTaskError("CleanOld.CleanIt", 30, false); }
                        // The counter resets even when CleanOld failed, once for each matching
                        // office.
                        Config.SyncCounter = 0;
                    }
                    // The same pattern on a twenty-pass cycle, for providers, languages and
                    // locations together.
                    if (Config.LongSyncCounter >= 20 || Config.appUptime.Minutes < 5)
                    {
                        if (!Helpers.General.RunTaskFromJson(TaskList(kind, Task("Providers", "GetProviders") + "," + Task("Languages", "GetLanguages") + "," + Task("Locations", "GetLocations")), o))
                        {
                            tasksSucceeded = false;
                            ErrorLogging.ScheduledTaskError("Providers, Languages, Locations", 30, false);
                        }
                        Config.LongSyncCounter = 0;
                    }
                    Config.TaskInProgress = false;
                }
                // Counted once per pass, after all offices, even when no office matched.
                Config.SyncCounter++;
                Config.LongSyncCounter++;

                if (tasksSucceeded)
                {
                    SyncSuccess.Sync("updatesforserver, RecordsFound: " + Config.RecordsFound + ", RecordsSent: " + Config.RecordsSent + ", RecordsSentErrors: " + Config.RecordsSentErrors, LastSuccessfulCheckin, Config.RecordsSent, Config.RecordsSentErrors);
                }
                else
                {
                    Program.WriteLine("******************************** UpdatesForServer Had an Error ************************************", false, 1);
                }
            }
            catch (Exception e)
            {
                // Clearing TaskInProgress here keeps an exception from leaving it set. A completed
                // task is returned either way, so Quartz sees no fault.
                Config.TaskInProgress = false;
                Program.WriteLine("Outer error on " + kind + " UpdatesForServer. Error: " + e.Message, true, 5);
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>One task of a task list, run with InitialSync 0.</summary>
        public static string Task(string className, string method)
        {
            // ForceRestart is written as 0, and InitialSync 0 makes RunTaskFromJson pass false.
            return "{\"Class\":\"" + className + "\",\"Method\":\"" + method + "\",\"ForceRestart\":0,\"InitialSync\":0}";
        }

        private static string TaskList(string kind, string tasks)
        {
            // The kind becomes the last part of the namespace, e.g. "Dolphin" gives
            // DrameTia.Database.Dolphin, so each kind's task classes must be found there.
            return "[{\"NameSpace\":\"DrameTia.Database." + kind + "\",\"Tasks\":[" + tasks + "]}]";
        }
    }
}
