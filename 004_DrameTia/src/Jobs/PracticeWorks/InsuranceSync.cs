/*
 * Pulls PracticeWorks insurance data and then insurance utilization as a Quartz job, holding the
 * shared Config.TaskInProgress flag while it runs. The utilization step is called from the
 * OpenDental database namespace. A false result from either step is logged with ScheduledTaskError
 * and the job carries on. The insurancesync success record is therefore written after every run
 * that does not throw.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.PracticeWorks;

namespace DrameTia.Jobs.PracticeWorks
{
    public class InsuranceSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {

            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);

            Config.TaskInProgress = true;
            Config.CurrentTask = "PracticeWorks InsuranceSync";

            string syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


            Program.WriteLine("======================= InsuranceSync ==============================", false);
            Program.WriteLine($"Started at: {DateTime.Now}", false);
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);

            // Each failure is logged under its own label, and neither stops the other step.
            if (!DrameTia.Database.PracticeWorks.Insurance.GetInsurance()) ErrorLogging.ScheduledTaskError("Insurance");
            if (!DrameTia.Database.OpenDental.InsuranceUtilization.GetInsuranceUtilization()) ErrorLogging.ScheduledTaskError("GetInsuranceUtilization");

            Program.WriteLine("======================= End InsuranceSync ==============================", false);

            SyncSuccess.Sync("insurancesync", syncLocalTime);

            Config.TaskInProgress = false;
            return System.Threading.Tasks.Task.CompletedTask;
        }

    }
}
