/*
 * Runs the Eaglesoft patient accounting pull as a Quartz job, but only when the local clock reads
 * between 19:00 and 20:00. It waits on the shared Config.TaskInProgress flag so it does not
 * overlap the other sync jobs, then holds the flag while it works. Outside the window it only logs
 * a skip. Unless the pull throws, it writes a success record and releases the flag.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.Eaglesoft;

namespace DrameTia.Jobs.Eaglesoft
{
    public class Accounting : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {

            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);

            Config.TaskInProgress = true;
            Config.CurrentTask = "Eaglesoft Accounting";

            // Taken before any work, so the success record carries the job's start time.
            string syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


            Program.WriteLine("******************************** UpdatePatientAccounting ************************************", false);
            Program.WriteLine($"Started Syncing at: {DateTime.Now}", false);
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);

            // Only do this between 7pm and 8pm
            DateTime OutTime = DateTime.ParseExact(DateTime.Now.ToString("HH:mm:ss"), "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            // Both times are parsed from time-only strings, so they share today's date and the
            // test reduces to time of day. At 19:30 the pull runs; at 20:15 it is skipped.
            DateTime Start = DateTime.ParseExact("19:00:00", "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            TimeSpan ts = OutTime.Subtract(Start);

            if (Config.IsBetween(OutTime, Start, Start.AddHours(1)))
            {
                try
                {
                    DrameTia.Database.Eaglesoft.PatientAccounting.GetPatientAccounting();
                }
                catch
                {
                    // Clears the flag before rethrowing so jobs waiting on it are not held; the
                    // success record below is not written on this path.
                    Config.TaskInProgress = false;
                    throw;
                }

                Program.WriteLine($"Finished at: {DateTime.Now}", false);
                Program.WriteLine("******************************** End UpdatePatientAccounting ************************************", false);
            }
            else
            {
                Program.WriteLine("The time isn't right, skipping for now", false);
                Program.WriteLine("******************************** End UpdatePatientAccounting ************************************", false);
            }


            // Reached whether the window matched or not, so a skipped run is also recorded under
            // patientaccounting.
            SyncSuccess.Sync("patientaccounting", syncLocalTime);

            Config.TaskInProgress = false;

            return System.Threading.Tasks.Task.CompletedTask;
        }

    }
}
