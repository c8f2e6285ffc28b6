/*
 * Quartz job that syncs patient accounting for each enabled OpenDental clinic, but only when it
 * fires between 19:00 and 20:00; at other times it logs a skip and does nothing. For each office
 * whose ClinicEnabled is the string "true", it calls PatientAccounting.GetPatientAccounting,
 * advances the shared Config.CurrentClinicCycle and records a "patientaccounting" success. It then
 * resets the cycle to 1.
 */
using Quartz;
using DrameTia.Database.OpenDental;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.OpenDental
{
    public class Accounting : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            Program.WriteLine("******************************** UpdatePatientAccounting ************************************");
            Program.WriteLine(string.Format("Started Syncing at: {0}", DateTime.Now));
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate);

            // Both values are parsed from a bare time of day, so ParseExact gives them today's
            // date and only the time is compared. For example, at 19:30 now is today 19:30 against
            // a window of today 19:00 to 20:00, so the sync runs; at 20:30 it is skipped.
            DateTime now = DateTime.ParseExact(DateTime.Now.ToString("HH:mm:ss"), "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            DateTime start = DateTime.ParseExact("19:00:00", "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            TimeSpan t = now - start;
            string nowString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            if (Config.IsBetween(now, start, start.AddHours(1)))
            {
                for (int i = 0; i < Config.Offices.Count; i++)
                {
                    Settings.Office office = Config.Offices[i];

                    if (office.ClinicEnabled != "true")
                        continue;

                    PatientAccounting.GetPatientAccounting(true, office.id);
                    Config.CurrentClinicCycle++;
                    // nowString was taken once before the check, so every office's success record
                    // carries the job's start time, whatever GetPatientAccounting returned.
                    SyncSuccess.Sync("patientaccounting", nowString, 0, 0, office.id, null);
                }

                Config.CurrentClinicCycle = 1;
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
