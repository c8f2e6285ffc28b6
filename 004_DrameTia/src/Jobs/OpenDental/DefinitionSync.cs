/*
 * Quartz job that refreshes reference data for each enabled clinic: definitions, providers,
 * locations, languages and users are fetched in that order with true, then a "definitions" success
 * is recorded for the clinic. Unlike the appointments job, the timestamp and log banner are
 * produced inside the loop, so each clinic's success record carries the moment that clinic
 * started.
 */
using Quartz;
using DrameTia.Database.OpenDental;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.OpenDental
{
    public class DefinitionSync : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            for (int i = 0; i < Config.Offices.Count; i++)
            {
                Settings.Office office = Config.Offices[i];

                if (office.ClinicEnabled != "true")
                    continue;

                string nowString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                Program.WriteLine("******************************** DefinitionSync ************************************");
                Program.WriteLine(string.Format("Started Syncing Definitions, Providers, Locations, Languages for office: {0} at: {1}", office.ReferenceId, DateTime.Now));
                Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate);

                Definitions.GetDefinitions(true, office.id);
                Providers.GetProviders(true, office.id);
                Locations.GetLocations(true, office.id);
                Languages.GetLanguages(true, office.id);
                Users.GetUsers(true, office.id);

                Program.WriteLine(string.Format("Finished at: {0}", DateTime.Now));
                Program.WriteLine("******************************** End DefinitionSync ************************************");

                // Recorded after the finish banner, whether or not the five fetches above
                // succeeded, since none of their results is checked.
                SyncSuccess.Sync("definitions", nowString, 0, 0, office.id, null);
            }

            return Task.CompletedTask;
        }
    }
}
