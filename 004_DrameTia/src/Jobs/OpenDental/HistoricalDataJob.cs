/*
 * Quartz job that fetches historical appointments for each enabled clinic. It stores when that
 * fetch started, both in the shared Scheduling.LastHistoricalUpdate and under the clinic's
 * "Clinic-{id}" registry section. A failed fetch is reported through
 * ErrorLogging.ScheduledTaskError but still advances the stored date unless Config.stopProcess is
 * set.
 */
using Quartz;
using PridaNor.Helpers;
using DrameTia.Database.OpenDental;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.OpenDental
{
    public class HistoricalDataJob : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            for (int i = 0; i < Config.Offices.Count; i++)
            {
                Settings.Office office = Config.Offices[i];

                if (office.ClinicEnabled != "true")
                    continue;

                string nowString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                Program.WriteLine("======================= HistoricalData ==============================");
                Program.WriteLine(string.Format("Started at: {0}", DateTime.Now));
                Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate);

                // Taken before the fetch, so the stored date marks the start of this clinic's run.
                string newDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                if (!HistoricalData.GetAppointments(true, office.id)) { ErrorLogging.ScheduledTaskError("HistoricalData.GetAppointments", 30, true); }
                // Returning here ends the whole job: the remaining clinics, this clinic's stored
                // update date, its success record and the closing banner are all skipped.
                if (Config.stopProcess) { return Task.CompletedTask; }

                // Overwritten for each clinic, so after the loop it holds the last processed
                // clinic's time.
                Scheduling.LastHistoricalUpdate = newDate;
                RegistryUtils.SetValue("Clinic-" + office.id.ToString(), "LastHistoricalUpdate", newDate, false, "PridaNor.log");

                SyncSuccess.Sync("historicalSync", nowString, 0, 0, office.id, null);

            }

            Program.WriteLine("======================= End HistoricalData ==============================");

            return Task.CompletedTask;
        }
    }
}
