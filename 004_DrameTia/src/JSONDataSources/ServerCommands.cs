/*
 * Turns the sync server's service_command and sync values into actions. Download and upload go to
 * the PridaNor command handlers, with the extra value as the file name. Each of the five sync
 * names starts the matching ScheduleManager run.
 */
using DrameTia.Jobs;

namespace DrameTia.JSONDataSources
{
    /// <summary>The command the sync server's service_command names, with its extra (a file name).</summary>
    public static class ServiceCommands
    {
        public static void ServiceCommand(string command, string extra)
        {
            // An unknown command, null included, matches no case and does nothing.
            switch (command)
            {
                case "download":
                    PridaNor.ProcessCommands.Download.GetFile(extra, "DrameTia.log");
                    break;
                case "upload":
                    PridaNor.ProcessCommands.Upload.GetFile(extra, "DrameTia.log");
                    break;
            }
        }
    }

    /// <summary>The manual sync mode the sync server's sync value names.</summary>
    public static class SyncCommands
    {
        public static void SyncCommand(string sync, HttpRequestService.Data data)
        {
            // Values other than the five names, null included, match no case and start nothing.
            switch (sync)
            {
                case "minisync":
                    ScheduleManager.MiniSync();
                    break;
                case "historical":
                    ScheduleManager.Historical();
                    break;
                case "insurance":
                    ScheduleManager.Insurance();
                    break;
                case "syncmaint":
                    ScheduleManager.SyncMaint();
                    break;
                case "macconflict":
                    ScheduleManager.MACConflict();
                    break;
            }
        }
    }
}
