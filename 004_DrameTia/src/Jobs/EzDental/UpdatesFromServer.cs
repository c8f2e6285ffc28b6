/*
 * Pulls server updates for the office from Office.GetOffice(1) as a Quartz job. It starts a new
 * thread and returns at once, so Quartz sees the job as finished before the pull ends. The thread
 * calls preventOverlap and sets Config.TaskInProgress for the pull. It clears the flag after the
 * pull or a logged exception. As a background thread it does not keep the process alive.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using DrameTia.JSONDataSources;
using DrameTia.Settings;

namespace DrameTia.Jobs.EzDental
{
    public class UpdatesFromServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                try
                {
                    ScheduleManager.preventOverlap("EzDental UpdatesFromServer");
                    Config.TaskInProgress = true;
                    ScheduleManager.ScheduleBanner("UpdatesFromServer", "*", false);

                    HttpRequestService.GetUpdates(Office.GetOffice(1));
                    ScheduleManager.ScheduleBanner("End UpdatesFromServer", "*", false);
                }
                catch (Exception e)
                {
                    Program.WriteLine("\nError With EzDental UpdatesFromServer\nError: " + e.Message);
                }
                Config.TaskInProgress = false;
                return;
            }).Start();

            return Task.CompletedTask;
        }
    }
}
