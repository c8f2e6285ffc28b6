/*
 * Writes timestamped messages to the console and, depending on registry settings, appends them to
 * a log file under BasicInfo.RDPath. Every WriteLine call prints to the console first, then reads
 * DebugLevel and DebugMode from the Settings registry key to decide whether to append. File errors
 * go to the Windows event log, and failing that, to the console. WriteAndTestPost passes error
 * messages through WriteLine, tagged by whether a ping succeeds.
 */
using PridaNor.Helpers;
using System;
using System.Diagnostics;
using System.IO;

namespace PridaNor
{
    public static class Log
    {
        public static void WriteLine(string str = "", bool PrintAlways = false, int MessageLevel = 1, String FileName = "PridaNor.log", bool AccentItem = false)
        {
			// AccentItem adds blank lines around the console message only; the file line is
			// unchanged.
			if (AccentItem)
			{
				Console.WriteLine("\n");
			}
            Console.WriteLine(System.Convert.ToString(DateTime.Now) + " [Info] " + str);
			if (AccentItem)
			{
				Console.WriteLine("\n");
			}
            Int32 iDebugLevel = 1;
            // An empty DebugLevel keeps the default of 1. A non-numeric value makes
            // Convert.ToInt32 throw outside any try, so the caller gets the exception.
            if (RegistryUtils.GetValue("Settings", "DebugLevel", "PridaNor.log").Length > 0)
            {
                iDebugLevel = Convert.ToInt32(RegistryUtils.GetValue("Settings", "DebugLevel", "PridaNor.log"));
            }
            String debugMode = RegistryUtils.GetValue("Settings", "DebugMode", "PridaNor.log");

            // Example: with DebugLevel 3 and DebugMode "true", lines of MessageLevel 1 to 3 are
            // written, and the level 5 lines from KeepAliveScripts are dropped. DebugMode must be
            // exactly lowercase "true". PrintAlways writes regardless of both settings.
            if ((iDebugLevel >= MessageLevel & debugMode == "true") | PrintAlways)
            {
                try
                {
                    // OpenOrCreate with shared ReadWrite and Delete lets other handles keep the
                    // file open while this one appends.
                    using (FileStream fs = File.Open(BasicInfo.RDPath + FileName,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader r = new StreamReader(fs))
                    using (StreamWriter w = new StreamWriter(fs))
                    {
                        // Seeking to the end makes the write an append; without it the text would
                        // overwrite the start of an existing file.
                        fs.Position = fs.Length;
                        w.Write(System.Convert.ToString(DateTime.Now) + " [Info] " + str + Environment.NewLine);
                        w.Flush();
                    }
                }
                catch (Exception e2)
                {
                    // Logged with event ID 121 and category Int16.MaxValue. If this write fails as
                    // well, the error is only printed to the console and WriteLine returns
                    // normally.
                    try {
                        EventLog.WriteEntry(
                        "GarleVan Utils Logging Exception WriteLine",
                        e2.Message + "Trace" + e2.StackTrace,
                        EventLogEntryType.Error,
                        121,
                        Int16.MaxValue);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("PridaNor.Log.WriteLine - Error: " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// The return value reports only the ping result, not whether the line was written.
        /// </summary>
        public static bool WriteAndTestPost(String ErrorMessages, bool PrintAlways = false, String FileName = "DrameTia.log")
        {
            Int32 iDebugLevel = 1;
            String sDebugLevel = RegistryUtils.GetValue("Settings", "DebugLevel", "PridaNor.log");
            if (!String.IsNullOrEmpty(sDebugLevel))
            {
                iDebugLevel = Convert.ToInt32(sDebugLevel);
            }
            if (General.PingHost("8.8.8.8") == true)
            {
                // PrintAlways is passed as true, so the line is written whatever DebugMode says.
                // Because WriteLine adds its own timestamp and [Info], the file line reads as time
                // [Info] time [Error] message.
                Log.WriteLine(System.Convert.ToString(DateTime.Now) + " [Error] " + ErrorMessages, true, iDebugLevel, FileName);
                return true;
            }
            else
            {
                Log.WriteLine(System.Convert.ToString(DateTime.Now) + " [Connection Error] " + ErrorMessages, true, iDebugLevel, FileName);
                return false;
            }
        }
    }
}
