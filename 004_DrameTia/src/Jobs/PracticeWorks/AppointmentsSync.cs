/*
 * Pulls PracticeWorks patients, appointments and procedures in that order as a Quartz job, holding
 * the shared Config.TaskInProgress flag while it runs. No step's outcome is checked. Each run that
 * does not throw therefore writes the appointmentSync success record, releases the flag and
 * rebuilds the schedule.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.PracticeWorks;

namespace DrameTia.Jobs.PracticeWorks
{
    public class AppointmentsSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);
            Config.TaskInProgress = true;

            var syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


            Program.WriteLine("******************************** AppointmentsSync ************************************", false);
            Program.WriteLine($"Started Syncing Appointments at: {DateTime.Now}", false);
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);

            // These calls run back to back, without the MediumWait pauses or early exits of the
            // Eaglesoft version.
            DrameTia.Database.PracticeWorks.Patients.GetPatients();
            DrameTia.Database.PracticeWorks.Appointments.GetAppointments();
            DrameTia.Database.PracticeWorks.Procedures.GetProcedures();

            Program.WriteLine($"Finished at: {DateTime.Now}", false);
            Program.WriteLine("****************************** End AppointmentsSync **********************************", false);



            SyncSuccess.Sync("appointmentSync", syncLocalTime);

            Config.TaskInProgress = false;

            SyncSuccess.Sync("appointmentSync", syncLocalTime);
            ScheduleManager.Reinitialize("AppointmentSync End");

            return System.Threading.Tasks.Task.CompletedTask;
        }

    }
}
