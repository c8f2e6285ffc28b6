/*
 * Checks three things and restarts whatever fails them: the tray process, the updater process, and
 * a server response for the first configured office. A false tray or updater check stops that
 * process and starts it again. A true server response forces a full restart through
 * KeepAliveScripts. Any exception, including one from an empty office list, is logged and followed
 * by a CheckService call for RDUpdater.
 */
using Newtonsoft.Json.Linq;
using PridaNor.Helpers;
using DrameTia.JSONDataSources;
using System;
using System.Data.Common;

namespace DrameTia.Jobs
{
    public static class Monitoring
    {
        public static void CheckForRestart()
        {
            try
            {
                Program.WriteLine("Checking to see if we need to restart", false, 1);

                bool trayResponse = PridaNor.ProcessManagement.WelfareCheck.Tray("DrameTia.log");

                bool updaterResponse = PridaNor.ProcessManagement.WelfareCheck.Updater("DrameTia.log");

                // All three checks run before any restart, so each result reflects the state
                // before this pass acted.
                bool webResponse = PridaNor.ProcessManagement.WelfareCheck.ServerResponse(Config.Offices[0].RdOfficeId, "DrameTia.log");

                if (trayResponse == false)
                {

                    PridaNor.ProcessManagement.Stop.Tray("Service CheckForRestart", "DrameTia.log");
                    PridaNor.ProcessManagement.Start.Tray("Service CheckForRestart", "DrameTia.log");
                }

                if (updaterResponse == false)
                {
                    PridaNor.ProcessManagement.Stop.Updater("Service CheckForRestart", "DrameTia.log");
                    PridaNor.ProcessManagement.Start.Updater("Service CheckForRestart", "DrameTia.log");
                }

                if (webResponse)
                {
                    PridaNor.KeepAliveScripts.ForceRestart("Service CheckForRestart - webResponse == true", "DrameTia.log");
                }

            }
            catch (Exception ex)
            {
                Program.WriteLine("Error CheckForRestart. Error: " + ex.Message, true, 1);
                PridaNor.ProcessManagement.CreateServices.CheckService("RDUpdater", "DrameTia.CheckForRestart", "PridaNor.log");
            }

            
        }


    }
}
