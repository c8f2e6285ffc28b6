/*
 * Quartz job whose Execute does no work and returns an already completed task.
 */
using System.Threading.Tasks;
using Quartz;
using DrameTia.JSONDataSources;
using DrameTia.Settings;

namespace DrameTia.Jobs.Eaglesoft
{
    public class UpdatesFromServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            return Task.CompletedTask;
        }

    }
}
