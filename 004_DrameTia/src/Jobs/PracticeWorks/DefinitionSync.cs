/*
 * Pulls PracticeWorks definitions, providers, locations and languages in that order as a Quartz
 * job. It waits for the shared Config.TaskInProgress flag and holds it while it runs. No step's
 * outcome is checked, so any run that does not throw ends by writing the definitions success
 * record, stamped with the start time, and releasing the flag.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database.PracticeWorks;

namespace DrameTia.Jobs.PracticeWorks
{
    public class DefinitionSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress) System.Threading.Thread.Sleep(Config.ShortWait);

            var syncLocalTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


            Config.TaskInProgress = true;
            Config.CurrentTask = "PracticeWorks DefinitionSync";
            Program.WriteLine("******************************** DefinitionSync ************************************", false);
            Program.WriteLine($"Started Syncing Definitions, Providers, Locations, Languages at: {DateTime.Now}", false);
            Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate, false);

            // These calls take no office argument, unlike the per-clinic pulls in
            // UpdatesForServer, which pass office.id.
            DrameTia.Database.PracticeWorks.Definitions.GetDefinitions();
            DrameTia.Database.PracticeWorks.Providers.GetProviders();
            DrameTia.Database.PracticeWorks.Locations.GetLocations();
            DrameTia.Database.PracticeWorks.Languages.GetLanguages();


            Program.WriteLine($"Finished at: {DateTime.Now}", false);
            Program.WriteLine("******************************** End DefinitionSync ************************************", false);


            SyncSuccess.Sync("definitions", syncLocalTime);

            Config.TaskInProgress = false;
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
