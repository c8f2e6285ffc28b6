/*
 * Waits until no other job holds Config.TaskInProgress, claims it, fetches the first office's
 * updates and then its messages from the server, logs any exception instead of throwing, and then
 * releases the flag so waiting jobs can run.
 */
using Quartz;
using System.Threading.Tasks;
using DrameTia.JSONDataSources;

namespace DrameTia.Jobs.Pelnero
{
    /// <summary>
    /// Quartz job that pulls the updates and messages the server holds for the first office, as the
    /// other kinds' UpdatesFromServer do.
    /// </summary>
    public class UpdatesFromServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);

            Config.TaskInProgress = true;
            Config.CurrentTask = "Pelnero UpdatesFromServer";
            ScheduleManager.ScheduleBanner("Getting Appointment Updates and Messages from Server", "*");
            try
            {
                // Only Config.Offices[0] is read, so no other office gets updates or messages from
                // this job.
                HttpRequestService.GetUpdates(Config.Offices[0]);
                HttpRequestService.GetMessages(Config.Offices[0], false);
            }
            catch (System.Exception e)
            {
                Program.WriteLine("Problem getting messages or updates. Error: " + e.Message, true, 5);
            }
            Program.WriteLine("******************************** End UpdatesFromServer ************************************", false);
            // This runs after the catch, so the flag is cleared even when a fetch throws;
            // otherwise every job waiting in its loop would spin forever.
            Config.TaskInProgress = false;
            return Task.CompletedTask;
        }
    }
}
