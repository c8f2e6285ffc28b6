/*
 * Quartz job that first checks the RDUpdater service through CheckService, then runs
 * ScheduleManager.CheckForRestart synchronously and returns an already completed task.
 */
using Quartz;
using DrameTia.Jobs;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace DrameTia.Jobs
{
    public class CheckForRestart : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            PridaNor.ProcessManagement.CreateServices.CheckService("RDUpdater", "DrameTia.CheckForRestart", "PridaNor.log");
            ScheduleManager.CheckForRestart();
            return Task.CompletedTask;
        }
    }
}
