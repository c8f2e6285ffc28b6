/*
 * Pulls Eaglesoft patients, then appointments, then procedures as one Quartz job. It stops at the
 * first step that returns false or when Config.stopProcess is set. It waits for the shared
 * Config.TaskInProgress flag, then holds it, and pauses Config.MediumWait before and after
 * procedures. Only a run that gets through all three steps writes the appointmentSync success
 * record and asks ScheduleManager to rebuild the schedule; an early exit just releases the flag.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.Eaglesoft;

namespace DrameTia.Jobs.Eaglesoft
{
    public class AppointmentsSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);

            var syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            Config.TaskInProgress = true;
            Config.CurrentTask = "Eaglesoft AppointmentsSync";
            Program.WriteLine("******************************** AppointmentsSync ************************************", false);
            Program.WriteLine($"Started Syncing Appointments at: {DateTime.Now}", false);
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);

            // Taken at the start and passed as the time of the success record.
            var storedProcLastSync = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            bool error = false;

            // A false result is logged through ScheduledTaskError and ends the job at the next
            // check.
            if (!DrameTia.Database.Eaglesoft.Patients.GetPatients()) { error = true; ErrorLogging.ScheduledTaskError("Patients", 0); }
            // Config.stopProcess is tested only between steps, so a stop request lets the current
            // step finish.
            if (error || Config.stopProcess) { Config.TaskInProgress = false; return System.Threading.Tasks.Task.CompletedTask; }

            if (!DrameTia.Database.Eaglesoft.Appointments.GetAppointments()) { error = true; ErrorLogging.ScheduledTaskError("Appointments", 0); }
            if (error || Config.stopProcess) { Config.TaskInProgress = false; return System.Threading.Tasks.Task.CompletedTask; }

            System.Threading.Thread.Sleep(Config.MediumWait);
            if (!DrameTia.Database.Eaglesoft.Procedures.GetProcedures()) { error = true; ErrorLogging.ScheduledTaskError("Procedures", 0); }
            if (error || Config.stopProcess) { Config.TaskInProgress = false; return System.Threading.Tasks.Task.CompletedTask; }

            System.Threading.Thread.Sleep(Config.MediumWait);

            SyncSuccess.Sync("appointmentSync", storedProcLastSync);

            Program.WriteLine($"Finished at: {DateTime.Now}", false);
            Program.WriteLine("****************************** End AppointmentSync **********************************", false);



            Config.TaskInProgress = false;
            // Runs after the flag is cleared and only on the full-success path.
            ScheduleManager.Reinitialize("AppointmentSync End");
            return System.Threading.Tasks.Task.CompletedTask;
        }

    }
}
