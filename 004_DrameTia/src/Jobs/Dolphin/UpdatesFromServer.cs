/*
 * Asks the server for appointment updates and messages for each enabled office in Config.Offices,
 * in list order. For each office it resets the shared record counters, puts the office id and
 * bearer token into Config, and calls GetUpdates. A failure is logged and the loop moves on to the
 * next office.
 */
using Newtonsoft.Json.Linq;
using Quartz;
using PridaNor;
using DrameTia.Helpers;
using DrameTia.JSONDataSources;
using DrameTia.Settings;
using System;
using System.Threading.Tasks;

namespace DrameTia.Jobs.Dolphin
{
    public class UpdatesFromServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            ScheduleManager.ScheduleBanner("Getting Appointment Updates and Messages from Server", "*", false);
            for (int i=0; i <= Config.Offices.Count-1; i++)
            {
                Config.RecordsFound = 0;
                Config.RecordsSent = 0;
                Config.RecordsSentErrors = 0;
                Config.ProcessingClinicCounter = 0;
                Office o = Config.Offices[i];
                // Unlike the Pelnero jobs, this loop does not filter on SoftwareName, so every
                // enabled office is asked for updates.
                if (o.ClinicEnabled != "true")
                {
                    continue;
                }
                Config.ProcessingClinicCounter = 0;
                Config.CurrentClinic = Config.Offices[i].id;
                Config.BearerToken = o.BearerToken;
                Program.WriteLine("Now getting Updates for office: " + o.ClinicName, true);
                try
                {
                    HttpRequestService.GetUpdates(o);
                }
                catch (Exception e)
                {
                    // One office's exception is only logged, so the remaining offices are still
                    // asked for updates.
                    Program.WriteLine("Problem getting messages or updates. Error: " + e.Message, true, 5);
                }
                // Only offices that reach this point advance the cycle counter, because disabled
                // offices leave through continue. With three enabled offices it goes up by three,
                // and then it is set back to 1 below.
                Config.CurrentClinicCycle ++;
            }
            Config.CurrentClinicCycle = 1;
            Program.WriteLine("******************************** End Appointment Updates and Messages from Server ************************************", false);
            return Task.CompletedTask;
        }
    }
}
