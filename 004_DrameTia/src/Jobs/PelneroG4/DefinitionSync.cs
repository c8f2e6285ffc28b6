/*
 * Refreshes Pelnero G4 definitions, providers, locations and languages as a Quartz job, taking its
 * turn through the shared Config.TaskInProgress flag. It polls until the flag clears, sets it,
 * runs the four pulls, writes a success record stamped with the start time and clears the flag.
 * The pulls are called without arguments, in the order listed.
 */
using System;
using System.Threading.Tasks;
using Quartz;
using DrameTia.Database;
using DrameTia.Database.Pelnero.G4;

namespace DrameTia.Jobs.PelneroG4
{
    public class DefinitionSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            while (Config.TaskInProgress)
                System.Threading.Thread.Sleep(Config.ShortWait);
            Config.TaskInProgress = true;
            Config.CurrentTask = "Pelnero G4 DefinitionSync";
            ScheduleManager.ScheduleBanner("DefinitionSync", "*", false);
            string updateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Definitions.GetDefinitions();
            Database.Pelnero.G4.Providers.GetProviders();
            Locations.GetLocations();
            Languages.GetLanguages();
            Program.WriteLine($"Finished at: {DateTime.Now}");
            Program.WriteLine("******************************** End DefinitionSync ************************************");
            SyncSuccess.Sync("definitions", updateTime, 0, 0, 1);

            Config.TaskInProgress = false;
            return Task.CompletedTask;
        }

    }
}
