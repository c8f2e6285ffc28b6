/*
 * Pulls Eaglesoft definitions, providers, locations and languages in that order as a Quartz job.
 * It waits for the shared Config.TaskInProgress flag and holds it while it runs. No step's outcome
 * is checked, so the definitions success record is written after every run that does not throw.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.Eaglesoft;
using DrameTia.Helpers;

namespace DrameTia.Jobs.Eaglesoft
{
    public class DefinitionSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);
            var syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            Config.TaskInProgress = true;
            Config.CurrentTask = "Eaglesoft DefinitionSync";
            Program.WriteLine("******************************** DefinitionSync ************************************", false);
            Program.WriteLine($"Started Syncing Definitions, Providers, Locations, Languages at: {DateTime.Now}", false);
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);

            // Each call runs whatever the previous one reported, unlike AppointmentsSync, which
            // stops at the first false.
            DrameTia.Database.Eaglesoft.Definitions.GetDefinitions();
            DrameTia.Database.Eaglesoft.Providers.GetProviders();
            DrameTia.Database.Eaglesoft.Locations.GetLocations();
            DrameTia.Database.Eaglesoft.Languages.GetLanguages();

            SyncSuccess.Sync("definitions", syncLocalTime);

            Program.WriteLine($"Finished at: {DateTime.Now}", false);
            Program.WriteLine("******************************** End DefinitionSync ************************************", false);

            Config.TaskInProgress = false;
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
