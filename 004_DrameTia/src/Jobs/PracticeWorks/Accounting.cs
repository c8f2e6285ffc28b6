/*
 * Quartz job that syncs PracticeWorks patient accounting for office 1 only, and only when it fires
 * between 19:00 and 20:00. Both times are parsed from a bare "HH:mm:ss" string, so ParseExact
 * gives them today's date and only the time of day is compared. Outside the window it logs a skip.
 * Inside it calls GetPatientAccounting with false and records a "patientaccounting" success
 * whatever that call returns.
 */
using Quartz;
using DrameTia.Database.PracticeWorks;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.PracticeWorks
{
    public class Accounting : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            // Taken before the window check, so the success record carries the job's start time.
            string nowString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            Program.WriteLine("******************************** UpdatePatientAccounting ************************************");
            Program.WriteLine(string.Format("Started Syncing at: {0}", DateTime.Now));
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate);

            DateTime now = DateTime.ParseExact(DateTime.Now.ToString("HH:mm:ss"), "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            DateTime start = DateTime.ParseExact("19:00:00", "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            TimeSpan t = now - start;
            
            if (Config.IsBetween(now, start, start.AddHours(1)))
            {
                PatientAccounting.GetPatientAccounting(false, 1);
                SyncSuccess.Sync("patientaccounting", nowString, 0, 0, 1, null);
                Program.WriteLine(string.Format("Finished at: {0}", DateTime.Now));
                Program.WriteLine("******************************** End UpdatePatientAccounting ************************************");
            }
            else
            {
                Program.WriteLine("The time isn't right, skipping for now");
                Program.WriteLine("******************************** End UpdatePatientAccounting ************************************");
            }

            return Task.CompletedTask;
        }
    }
}
