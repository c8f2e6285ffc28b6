/*
 * Quartz job that refreshes insurance and insurance utilization data once, for office 1 only,
 * rather than looping over clinics. Each failure is reported separately through
 * ErrorLogging.ScheduledTaskError, and the second fetch runs even if the first fails. An
 * "insurancesync" success is recorded for office 1 in every case.
 */
using Quartz;
using DrameTia.Database.OpenDental;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.OpenDental
{
    public class InsuranceSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            string nowString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Program.WriteLine("======================= InsuranceSync ==============================");
            Program.WriteLine(string.Format("Started at: {0}", DateTime.Now));
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate);

            if (!Insurance.GetInsurance(false, 1)) { ErrorLogging.ScheduledTaskError("Insurance", 30, false); }
            if (!InsuranceUtilization.GetInsuranceUtilization()) { ErrorLogging.ScheduledTaskError("GetInsuranceUtilization", 30, false); }
            Program.WriteLine("======================= End InsuranceSync ==============================");

            SyncSuccess.Sync("insurancesync", nowString, 0, 0, 1, null);
            
            return Task.CompletedTask;
        }       
    }
}
