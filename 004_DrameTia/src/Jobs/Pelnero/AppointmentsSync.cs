/*
 * Runs the Pelnero patient, appointment and procedure reads as one scheduled job. It clears the
 * AppointmentSync jobs first and rebuilds the schedule in a finally block, and it records an
 * appointmentSync check-in only when all three reads succeed.
 */
using Quartz;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Pelnero
{
    public class AppointmentsSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            ScheduleManager.RemoveAllJobs("AppointmentSync");
            ScheduleManager.ScheduleBanner("AppointmentSync", "*", false);
            // Captured before the reads, so the check-in records when this run started.
            string LastSuccessfulCheckin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);
            // Patients go first, then appointments, then procedures, always for office 1 only; the
            // check-in is recorded only when all three succeeded, and the schedule is rebuilt
            // however they end.
            try
            {
                bool synced = DrameTia.Database.Pelnero.Patients.GetPatients(false, 1);
                // Because &= does not short-circuit, appointments are still read after GetPatients
                // returns false. synced then stays false, and no check-in is recorded.
                synced &= DrameTia.Database.Pelnero.Appointments.GetAppointments(false, 1);
                synced &= DrameTia.Database.Pelnero.Procedures.GetProcedures(false, 1);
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
