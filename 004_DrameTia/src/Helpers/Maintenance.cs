using System;
using System.Diagnostics;
using System.IO;

namespace DrameTia
{
    public static class LogManagement
    {
        /// <summary>Moves a log of the install folder past 10 MB aside as name.old, replacing the last one.</summary>
        public static void CheckAllLogs()
        {
            foreach (string log in Directory.GetFiles(Config.InstallPath, "*.log"))
            {
                if (new FileInfo(log).Length > 10 * 1024 * 1024)
                {
                    File.Delete(log + ".old");
                    File.Move(log, log + ".old");
                }
            }
        }
    }

    public static class ComputerStats
    {
        /// <summary>The install folder's disk write speed in MB/s, from writing a 10 MB file.</summary>
        public static double TestHddSpeed()
        {
            string file = Config.InstallPath + "HddSpeed.tmp";
            var watch = Stopwatch.StartNew();
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                byte[] block = new byte[1024 * 1024];
                for (int i = 0; i < 10; i++) stream.Write(block, 0, block.Length);
            }
            watch.Stop();
            File.Delete(file);
            return Math.Round(10 / Math.Max(watch.Elapsed.TotalSeconds, 0.001), 1);
        }
    }

    public static class Time
    {
        /// <summary>Whole minutes from the time until now.</summary>
        public static int DiffFromNow(DateTime time)
        {
            return (int)(DateTime.Now - time).TotalMinutes;
        }
    }

    public static class consoleLogLevel
    {
        public const int Medium = 5;
    }

    /// <summary>
    /// EzDental treatment-log states that are no appointment: a pinned entry and the unscheduled
    /// and scheduled treatment lists.
    /// </summary>
    public enum LogConstants
    {
        pinned = 6,
        unscheduledTreatmentList = 7,
        scheduledTreatmentList = 8
    }
}
