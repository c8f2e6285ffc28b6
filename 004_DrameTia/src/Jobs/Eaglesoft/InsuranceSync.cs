/*
 * Runs the Eaglesoft insurance sync as a Quartz job. It polls until the shared
 * Config.TaskInProgress flag clears, claims the flag, pulls insurance and insurance utilization
 * data, writes a success record and releases the flag. The timestamp is taken before any work, so
 * the success record carries the start time of the run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database;

namespace DrameTia.Jobs.Eaglesoft
{
    public class InsuranceSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress)
                Thread.Sleep(Config.ShortWait);
            var updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Config.TaskInProgress = true;
            Config.CurrentTask = "Eaglesoft InsuranceSync";
            Program.WriteLine("======================= InsuranceSync ==============================");
            Program.WriteLine($"Started at: {DateTime.Now}");
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false, 1);
            // Each pull reports failure by returning false. A failure is logged through
            // ErrorLogging and the job carries on, so the success record below is written even
            // when one or both pulls fail.
            if (!Database.Eaglesoft.Insurance.GetInsurance(false, 1))
                ErrorLogging.ScheduledTaskError("Insurance", 30);
            if (!Database.Eaglesoft.InsuranceUtilization.GetInsuranceUtilization(false, 1))
                ErrorLogging.ScheduledTaskError("GetInsuranceUtilization", 30);

            SyncSuccess.Sync("insurancesync", updateTime, 0, 0, 1);
            
            Config.TaskInProgress = false;
            Program.WriteLine("======================= End InsuranceSync ==============================");
            return Task.CompletedTask;
        }
    }
}
