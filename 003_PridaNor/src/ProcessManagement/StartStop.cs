using System.Diagnostics;

namespace PridaNor.ProcessManagement
{
    /// <summary>Starts the tray program and the updater (EvviVex.exe) from the install folder.</summary>
    public static class Start
    {
        public static void Tray(string Reason = "", string Logname = "PridaNor.log")
        {
            KeepAliveScripts.StartTray(Reason, Logname);
        }

        public static void Updater(string Reason = "", string Logname = "PridaNor.log")
        {
            if (Process.GetProcessesByName("EvviVex").Length > 0) return;
            Log.WriteLine("Starting updater for: " + Reason, false, 5, Logname);
            Process.Start(BasicInfo.RDPath + "EvviVex.exe");
        }
    }

    /// <summary>Stops the tray program and the updater.</summary>
    public static class Stop
    {
        public static void Tray(string Reason = "", string Logname = "PridaNor.log")
        {
            KeepAliveScripts.CloseTray(Reason, Logname);
        }

        public static void Updater(string Reason = "", string Logname = "PridaNor.log")
        {
            foreach (Process updater in Process.GetProcessesByName("EvviVex"))
            {
                Log.WriteLine("Stopping updater " + updater.Id + " for: " + Reason, false, 5, Logname);
                updater.Kill();
                updater.WaitForExit();
            }
        }
    }
}
