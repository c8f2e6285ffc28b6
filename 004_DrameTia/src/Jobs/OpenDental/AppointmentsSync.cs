/*
 * Quartz job that, for each enabled clinic in Config.Offices, pulls patients, appointments,
 * procedures and patient accounting in that order. It then advances Config.CurrentClinicCycle and
 * records an "appointmentSync" success. The return values of the fetches are not checked, so a
 * clinic is recorded as synced either way. After all offices it calls
 * ScheduleManager.Reinitialize.
 */
using Quartz;
using DrameTia.Database.OpenDental;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.OpenDental
{
    public class AppointmentsSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            // Taken once before the loop, so every clinic's success record carries the job's start
            // time rather than the time that clinic was reached.
            string nowString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Program.WriteLine("******************************** AppointmentsSync ************************************");
            Program.WriteLine(string.Format("Started Syncing Appointments at: {0}", DateTime.Now));
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate);

            for (int i = 0; i < Config.Offices.Count; i++)
            {
                Settings.Office office = Config.Offices[i];

                if (office.ClinicEnabled != "true")
                    continue;

                Patients.GetPatients(true, office.id);
                Appointments.GetAppointments(true, office.id);
                Procedures.GetProcedures(true, office.id);
                PatientAccounting.GetPatientAccounting(true, office.id);
                Config.CurrentClinicCycle++;

                SyncSuccess.Sync("appointmentSync", nowString, 0, 0, office.id, null);
            }

            Program.WriteLine(string.Format("Finished at: {0}", DateTime.Now));
            Program.WriteLine("****************************** End AppointmentsSync **********************************");

            ScheduleManager.Reinitialize("AppointmentSync End");

            return Task.CompletedTask;
        }
    }
}
