/*
 * Pulls Pelnero patient accounting as a Quartz job, with all scheduled jobs removed while it runs.
 * The finally block rebuilds the schedule even when the pull throws, and the exception still
 * reaches Quartz afterwards. The job neither waits on nor sets Config.TaskInProgress and writes no
 * success record.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.Pelnero;
using DrameTia.JSONDataSources;
using static DrameTia.Config;


namespace DrameTia.Jobs.Pelnero
{
    public class AccountingSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            ScheduleManager.RemoveAllJobs("AccountingJob");
            ScheduleManager.ScheduleBanner("AccountingSync", "*", false);
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false, 1);            
            try
            {
                PatientAccounting.GetPatientAccounting(false, 1);
            }
            finally
            {
                Program.WriteLine($"Finished at: {DateTime.Now}");
                Program.WriteLine("****************************** End AppointmentsSync **********************************");
                ScheduleManager.Reinitialize("AccountingSync End");
            }
            return Task.CompletedTask;
        }
    }
}
