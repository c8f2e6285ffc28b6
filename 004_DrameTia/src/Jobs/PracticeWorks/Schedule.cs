/*
 * Prints a PracticeWorks schedule banner and the last full and incremental update times from
 * Scheduling. It then calls ScheduleManager.NeedsFullUpdate with an empty timestamp and index 1.
 */
using System;
using DrameTia;
using DrameTia.Database.PracticeWorks;

namespace DrameTia.Jobs.PracticeWorks
{
    public class Schedule
    {
        public static async void Run()
        {
            var ScheduleTime = DateTime.UtcNow.AddSeconds(10);
            var historicalSyncTime = DateTime.UtcNow.AddMinutes(2);
            var chartTime = DateTime.UtcNow.AddMinutes((Scheduling.CheckFrequency * 50));

            ScheduleManager.ScheduleBanner("Starting Schedule for PracticeWorks", "#", true);

            Program.WriteLine("Last Full Update Time: " + Scheduling.LastFullUpdate);
            Program.WriteLine("Last Incremental Update Time: " + Scheduling.LastUpdate);
            ScheduleManager.NeedsFullUpdate("", 1);
        }
    }
}
