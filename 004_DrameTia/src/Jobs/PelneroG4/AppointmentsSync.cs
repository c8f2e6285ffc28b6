/*
 * Pulls Pelnero G4 patients, appointments and procedures as a Quartz job, in that order, each with
 * the argument true. All scheduled jobs are removed before the pulls and rebuilt after them. A
 * success record stamped with the start time is written after the three pulls. The job neither
 * waits on nor sets Config.TaskInProgress.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using Quartz.Logging;
using DrameTia.Database.Pelnero.G4;
using DrameTia.Settings;

namespace DrameTia.Jobs.PelneroG4
{
    public class AppointmentsSync : IJob
    {
       public virtual Task Execute(IJobExecutionContext context)
        {
            ScheduleManager.RemoveAllJobs("AppointmentSync G4");
            ScheduleManager.ScheduleBanner("AppointmentSync", "*", false);
            string updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false, 1);
            Patients.GetPatients(true);
            Appointments.GetAppointments(true);
            Procedures.GetProcedures(true);
            Program.WriteLine($"Finished at: {DateTime.Now}");
            Program.WriteLine("****************************** End AppointmentSync **********************************");
            SyncSuccess.Sync("appointmentSync", updateTime, 0, 0, 1);
            ScheduleManager.Reinitialize("AppointmentSync End");
            return Task.CompletedTask;
        }
    }
}
