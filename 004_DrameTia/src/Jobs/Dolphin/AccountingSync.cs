/*
 * Runs one patient-accounting pass for office 1 between clearing the AccountingJob jobs and
 * rebuilding the schedule, and logs the minimum record date and the finish time.
 */
using Quartz;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Dolphin
{
    public class AccountingSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            // Every job is removed; accounting is sent, and then Reinitialize restores the
            // schedule.
            ScheduleManager.RemoveAllJobs("AccountingJob");
            ScheduleManager.ScheduleBanner("AccountingSync", "*", false);
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);
            // The returned flag is never checked, so this job records no SyncSuccess check-in,
            // unlike the appointment jobs.
            Database.Dolphin.PatientAccounting.GetPatientAccounting(false, 1);
            Program.WriteLine(string.Format("Finished at: {0}", DateTime.Now), false);
            Program.WriteLine("****************************** End AppointmentsSync **********************************", false);
            ScheduleManager.Reinitialize("AccountingSync End");
            return Task.CompletedTask;
        }
    }
}
