/*
 * Runs the Dolphin patient, appointment and procedure reads as one scheduled job. It clears the
 * AppointmentSync jobs first, rebuilds the schedule at the end and records an appointmentSync
 * check-in when the reads succeed.
 */
using Quartz;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Dolphin
{
    public class AppointmentsSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            ScheduleManager.RemoveAllJobs("AppointmentSync");
            ScheduleManager.ScheduleBanner("AppointmentSync", "*", false);
            // The time is captured before any read starts, so the check-in records when this run
            // began, not when it finished.
            string LastSuccessfulCheckin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);
            // These reads always use office 1; success is recorded only when all three succeeded,
            // and the schedule is rebuilt however they end.
            try
            {
                bool synced = DrameTia.Database.Dolphin.Patients.GetPatients(false, 1);
                // The non-short-circuit &= still runs every read after a failure. If GetPatients
                // returns false, appointments and procedures are still read, but synced stays
                // false and no check-in is recorded.
                synced &= DrameTia.Database.Dolphin.Appointments.GetAppointments(false, 1);
                synced &= DrameTia.Database.Dolphin.Procedures.GetProcedures(false, 1);
                Program.WriteLine(string.Format("Finished at: {0}", DateTime.Now), false);
                Program.WriteLine("****************************** End AppointmentsSync **********************************", false);
                if (synced) SyncSuccess.Sync("appointmentSync", LastSuccessfulCheckin);
            }
            finally
            {
                ScheduleManager.Reinitialize("AppointmentSync End");
            }
            return Task.CompletedTask;
        }
    }
}
