/*
 * Pulls server updates for the office from Office.GetOffice(1) as a Quartz job, on the scheduler's
 * own thread, until the pull returns. Unlike the EzDental version, it neither starts a thread nor
 * touches Config.TaskInProgress.
 */
using System.Threading.Tasks;
using Quartz;
using DrameTia.JSONDataSources;
using DrameTia.Settings;

namespace DrameTia.Jobs.PelneroG4
{
    public class UpdatesFromServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            ScheduleManager.ScheduleBanner("UpdatesFromServer", "*", false);
            HttpRequestService.GetUpdates(Office.GetOffice(1));
            Program.WriteLine("******************************** End UpdatesFromServer ************************************");
            return Task.CompletedTask;
        }

    }
}
