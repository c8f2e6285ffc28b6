/*
 * Refreshes EzDental definitions, providers, locations and languages, each with the arguments
 * (false, 1), as a Quartz job. It takes its turn through the shared Config.TaskInProgress flag: it
 * polls until the flag clears, sets it for the run and clears it at the end.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.EzDental;

namespace DrameTia.Jobs.EzDental
{
    public class DefinitionSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {

            while (Config.TaskInProgress)
                System.Threading.Thread.Sleep(Config.ShortWait);
            // An exception from any of the four pulls is caught and logged, which skips only the
            // success record. The flag is cleared after the try block, so jobs polling on it are
            // not left waiting.
            try
            {

                Config.TaskInProgress = true;
                Config.CurrentTask = "EzDental DefinitionSync";
                ScheduleManager.ScheduleBanner("DefinitionSync", "*", false);
                var updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Definitions.GetDefinitions(false, 1);
                Database.EzDental.Providers.GetProviders(false, 1);
                Locations.GetLocations(false, 1);
                Languages.GetLanguages(false, 1);
                Program.WriteLine($"Finished at: {DateTime.Now}");
                Program.WriteLine("******************************** End DefinitionSync ************************************");
                SyncSuccess.Sync("definitions", updateTime, 0, 0, 1);
            }
            catch (Exception)
            {
                Program.WriteLine("******************************** Error With DefinitionSync ************************************", true);
            }

            Config.TaskInProgress = false;
            return Task.CompletedTask;
        }

    }
}
