/*
 * Quartz job that hands every entry of Config.Offices, enabled or not, to
 * ProcessGetAssignedWrite.ProcessAssignedWrite with false, then completes synchronously.
 */
using Quartz;
using DrameTia.JSONDataSources;
using System.Threading.Tasks;

namespace DrameTia.Jobs
{
    public class GetRuntimeInfo : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            for (int i = 0; i < Config.Offices.Count; i++)
            {
                ProcessGetAssignedWrite.ProcessAssignedWrite(Config.Offices[i], false);
            }
            return Task.CompletedTask;
        }
    }
}
