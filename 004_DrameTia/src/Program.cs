using DrameTia.Jobs;
using System;
using System.Threading;

namespace DrameTia
{
    public static class Program
    {
        /// <summary>
        /// The service's start: the settings from Configuration.ini in the install folder (its
        /// working folder too), the table layouts of offices read from data files, then the
        /// schedule, which runs until the process is stopped.
        /// </summary>
        public static void Main()
        {
            Environment.CurrentDirectory = Config.InstallPath;
            Config.GetConfig();
            foreach (Settings.Office office in Config.Offices)
            {
                try
                {
                    Database.ParseFile.Definitions.LoadTableDefinitions(office);
                }
                catch (Exception ex)
                {
                    Program.WriteLine("Table layouts for " + office.ClinicName + " could not be loaded: " + ex.Message, true, 1);
                }
            }
            ScheduleManager.SetScheduleOptions();
            Scheduling.CurrentSchedule = Scheduling.ScheduleFactory.GetScheduler().Result;
            ScheduleManager.Initialize();
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Rebuilds the schedule (the ReInitialize job).</summary>
        public static void RestartSchedule()
        {
            ScheduleManager.Reinitialize("Program.RestartSchedule");
        }

        /// <summary>
        /// Writes to the console and DrameTia.log through PridaNor.Log. A message of several lines
        /// is written line by line unless doNotSplitLines is set; WriteToLogs writes the file
        /// whatever the debug level, and Logging false keeps the message off the file. The console
        /// always gets the message, which is what write2Screen asks for.
        /// </summary>
        public static void WriteLine(string msg = "", bool doNotSplitLines = false, int Severity = 1, bool AccentItem = false, bool WriteToLogs = false, int logLevel = 0, bool Logging = true, bool write2Screen = true)
        {
            int level = logLevel > 0 ? logLevel : Severity;
            string[] lines = doNotSplitLines ? new[] { msg ?? "" } : (msg ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                if (Logging)
                {
                    PridaNor.Log.WriteLine(line, WriteToLogs, level, "DrameTia.log", AccentItem);
                }
                else
                {
                    Console.WriteLine(DateTime.Now + " [Info] " + line);
                }
            }
        }
    }
}
