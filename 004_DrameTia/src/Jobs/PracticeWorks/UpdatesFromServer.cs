/*
 * Calls HttpRequestService.GetUpdates for the first configured office as a Quartz job. It waits
 * for the shared Config.TaskInProgress flag and holds it only for that call. An exception from the
 * fetch propagates out of Execute, so the closing banners are logged only when the fetch returns.
 * The MessagesFromServer banners are written with no work between them.
 */
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.PracticeWorks;
using DrameTia.JSONDataSources;

namespace DrameTia.Jobs.PracticeWorks
{
    public class UpdatesFromServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);

            // Set only after the wait loop sees the flag cleared, so this job runs alone among
            // jobs that honour the flag.
            Config.TaskInProgress = true;
            Config.CurrentTask = "PracticeWorks UpdatesFromServer";

            ScheduleManager.ScheduleBanner("Getting Appointment Updates and Messages from Server", "*");
            try
            {
                // Only Config.Offices[0] is queried, so this throws if no offices are configured;
                // the flag is cleared either way.
                DrameTia.JSONDataSources.HttpRequestService.GetUpdates(Config.Offices[0]);
            }
            finally
            {
                Config.TaskInProgress = false;
            }

            Program.WriteLine("******************************** End UpdatesFromServer ************************************", false);



            Program.WriteLine("******************************** MessagesFromServer ************************************", false);

            Program.WriteLine("******************************** End MessagesFromServer ************************************", false);

            return System.Threading.Tasks.Task.CompletedTask;
        }

    }
}
