using System;

namespace DrameTia
{
    public static class Program
    {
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
