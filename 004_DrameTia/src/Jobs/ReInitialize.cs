using DrameTia.Jobs;
using DrameTia.Settings;
using System.Threading.Tasks;
using System.Threading;
using Quartz;

namespace DrameTia.Jobs
{
    public class ReInitialize : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            // Waits without limit for the current task to finish, holding up the scheduler's
            // single worker thread meanwhile, then marks itself as the running task while the
            // schedule restarts, and clears the mark however the restart ends.
            while (Config.TaskInProgress)
            {
                Thread.Sleep(Config.ShortWait);
            }
            Config.TaskInProgress = true;
            Config.CurrentTask = "ReInitialize IJob";

            try
            {
                Program.RestartSchedule();
            }
            finally
            {
                Config.TaskInProgress = false;
            }
            return Task.CompletedTask;
        }
    }
}
