/*
 * Pulls EzDental patients, appointments and procedures as a Quartz job, in that order, each with
 * the arguments (true, 1). All scheduled jobs are removed first, and ScheduleManager.Reinitialize
 * rebuilds them only after the pulls and the success record. Unlike the definition sync, this job
 * neither waits on nor sets Config.TaskInProgress.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.EzDental;

namespace DrameTia.Jobs.EzDental
{
    public class AppointmentsSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            ScheduleManager.RemoveAllJobs("AppointmentsSync EzDental");
            ScheduleManager.ScheduleBanner("AppointmentSync", "*", true);
            var updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false, 1);
            Patients.GetPatients(true, 1);
            Appointments.GetAppointments(true, 1);
            Procedures.GetProcedures(true, 1);
            Program.WriteLine($"Finished at: {DateTime.Now}");
            Program.WriteLine("****************************** End AppointmentsSync **********************************");
            SyncSuccess.Sync("appointmentSync", updateTime, 0, 0, 1);
            ScheduleManager.Reinitialize("AppointmentSync End");
            return Task.CompletedTask;
        }
    }
}
