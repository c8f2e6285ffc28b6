using Quartz;
using DrameTia.Settings;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Pelnero
{
    public class DefinitionSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            // This waits with no time limit until no other task holds the shared flag.
            while (Config.TaskInProgress) { Thread.Sleep(Config.ShortWait); }
            Config.TaskInProgress = true;
            Config.CurrentTask = "DefinitionSync : IJob";
            ScheduleManager.ScheduleBanner("DefinitionSync", "*", false);
            string LastSuccessfulCheckin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // These four reads always target office 1, and SyncSuccess is reported only if all of
            // them succeeded. The flag is cleared however they end.
            try
            {
                bool synced = DrameTia.Database.Pelnero.Definitions.GetDefinitions(false, 1);
                synced &= DrameTia.Database.Pelnero.Providers.GetProviders(false, 1);
                synced &= DrameTia.Database.Pelnero.Locations.GetLocations(false, 1);
                synced &= DrameTia.Database.Pelnero.Languages.GetLanguages(false, 1);
                Program.WriteLine(string.Format("Finished at: {0}", DateTime.Now), false);
                Program.WriteLine("******************************** End DefinitionSync ************************************", false);
                if (synced) SyncSuccess.Sync("definitions", LastSuccessfulCheckin);
            }
            finally
            {
                Config.TaskInProgress = false;
            }
            return Task.CompletedTask;
        }
    }
}
