using PridaNor.ProcessManagement;
using System.Net;

namespace PridaNor.Http
{
    /// <summary>Replaces the tray program or the updater with the build at a URL, and restarts it.</summary>
    public static class Upgrade
    {
        public static void Tray(string url, string Logname = "PridaNor.log")
        {
            Stop.Tray("Upgrade", Logname);
            Replace(url, "GarleVan.exe", Logname);
            Start.Tray("Upgrade", Logname);
        }

        public static void Updater(string url, string Logname = "PridaNor.log")
        {
            Stop.Updater("Upgrade", Logname);
            Replace(url, "EvviVex.exe", Logname);
            Start.Updater("Upgrade", Logname);
        }

        private static void Replace(string url, string program, string Logname)
        {
            Log.WriteLine("Downloading " + url + " as " + program, true, 1, Logname);
            using (var client = new WebClient())
            {
                client.DownloadFile(url, BasicInfo.RDPath + program);
            }
        }
    }
}
