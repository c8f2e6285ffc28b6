/*
 * A Quartz job that guards against overlapping runs, logs its start time and minimum record date,
 * and reinitializes scheduling once ten or more errors have built up. It then reports success
 * through SyncSuccess.Sync with its captured start time. Exceptions inside the try are logged, not
 * rethrown, and an already completed task is returned.
 */
using System;
using Quartz;
using System.Threading.Tasks;

namespace DrameTia.Jobs
{
    public class Hourly : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {

            ScheduleManager.preventOverlap("Hourly");

            try
            {
                Config.CurrentTask = "Hourly";
                // Uses the exact yyyy-MM-dd HH:mm:ss format that SyncSuccess.Sync parses to
                // backdate markers and measure run time.
                string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                ScheduleManager.ScheduleBanner("Hourly Tasks");

                Program.WriteLine(string.Format("Hourly Check Started at: {0}", DateTime.Now));
                Program.WriteLine("Hourly Check Min Date: " + SyncSettings.GarleVan.MinimumRecordDate);

                if (Config.ErrorCount >= 10)
                {
                    ScheduleManager.Reinitialize("Hourly Config.ErrorCount >= 10");
                }               

                ScheduleManager.ScheduleBanner("End Hourly");

                SyncSuccess.Sync("Hourly", time);

            }
            catch (Exception ex)
            {
                Program.WriteLine("Error DrameTia.Jobs.Hourly: " + ex.Message);
            }
            return Task.CompletedTask;
        }

    }
}
