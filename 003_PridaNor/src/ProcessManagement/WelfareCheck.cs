/*
 * Health checks for a remote server and three local processes. ServerResponse sends machine
 * details to the server and returns true only when the reply says a restart is wanted. Service,
 * Tray and Updater each find a process by name and, once it has run past a grace period, compare a
 * registry timestamp with the current time, returning false when it is stale. When OperatingMode
 * is "stop", Service returns true and ServerResponse and Tray return false; Updater does not
 * consult it. The three process checks log any exception and return false.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using PridaNor.Helpers;
using System.Diagnostics;
using System.Linq;

namespace PridaNor.ProcessManagement
{
    public class WelfareCheck
    {
        public static bool ServerResponse(string OfficeId, string Logname = "PridaNor.log")
        {
            // In stop mode, no request is sent at all.
            if(RegistryUtils.GetValue("Settings", "OperatingMode") == "stop") { return false; }

            string productName = "";
            string releaseId = "";
            try
            {
                // A failure reading these registry values is logged, and both strings stay empty.
                productName = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "").ToString();
                releaseId = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", "").ToString();
            }
            catch(Exception ex)
            {
                Log.WriteLine("PridaNor Error ServerResponse: " + ex.Message, true, 3, "DrameTia.log");
            }

            string extra = "?computer_name="+Environment.MachineName+ 
                     "&ProcessorCount="+Environment.ProcessorCount+
                     "&TotalMemory="+ PridaNor.ConfigFileManagement.PerformanceInfo.GetTotalMemoryInMiB() +
                     "&AvailableMemory="+ PridaNor.ConfigFileManagement.PerformanceInfo.GetPhysicalAvailableMemoryInMiB();

            // The resulting URL looks like ServerUrl +
            // "/api/trayapp/7?computer_name=PC1&ProcessorCount=4&TotalMemory=...&AvailableMemory=...".
            var request = (HttpWebRequest)WebRequest.Create(BasicInfo.ServerUrl + "/api/trayapp/" + OfficeId + extra );
            
            request.ContentType = "application/json; charset=utf-8";
            // 100000 ms is 100 seconds.
            request.Timeout = 100000;  //  in milliseconds

            ServicePointManager.Expect100Continue = true;
            // These are process-wide settings, so they also apply to every later request in the
            // process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // GetResponse throws on a timeout or an error status, and nothing here catches it, so
            // the exception reaches the caller.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                string text;
                using (var stream = response.GetResponseStream())
                {
                    var reader = new StreamReader(stream, Encoding.UTF8);
                    // The body is lowercased so "True" also matches, but it is not trimmed, so
                    // "true" followed by a newline is not treated as a restart request.
                    text = reader.ReadToEnd().ToLower();
                }
                
                if(text == "true")
                {
                    Log.WriteLine("Restart Requested using SystrayApp", true, 3, "DrameTia.log");
                    return true;
                }
            }
            return false;
        }

        public static bool Service(string Logname = "PridaNor.log", int OfficeId = 1)
        {
            try
            {
                // In stop mode the service is reported healthy, presumably so nothing restarts it.
                if (RegistryUtils.GetValue("Settings", "OperatingMode") == "stop") { return true; }
                DateTime currtime = DateTime.Now;
                Process[] processes = Process.GetProcessesByName("DrameTia");
                // No running DrameTia process counts as unhealthy. Only the first match is
                // examined after this point.
                if (processes.Length < 1) return false;

                // Convert.ToInt32 rounds, so 10.4 minutes becomes 10 and the process is still
                // inside the 10-minute grace period.
                int minutesRunning = Convert.ToInt32(currtime.Subtract(processes.First().StartTime).TotalMinutes);

                if (minutesRunning > 10)
                {
                    // The registry value must match this exact format; a missing or malformed
                    // value throws and leads to false. For example, a query at 10:00 checked at
                    // 10:16 gives 16, which is over 15, so the result is false.
                    DateTime dbtime = DateTime.ParseExact(RegistryUtils.GetValue("Clinic-" + OfficeId, "DatabaseLastQuery"), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    int minutesSinceQuery = Convert.ToInt32(currtime.Subtract(dbtime).TotalMinutes);

                    if (minutesSinceQuery > 15)
                    {
                        Log.WriteLine("Welfare check found it was over 15 minutes since last DB Query.", true, 3, Logname);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error checking Service status: " + ex.Message, true, 3, Logname);
                return false;
            }
            
        }

        public static bool Tray(string Logname = "PridaNor.log")
        {
            try
            {
                if (RegistryUtils.GetValue("Settings", "OperatingMode") == "stop") { return false; }
                DateTime currtime = DateTime.Now;
                Process[] processes = Process.GetProcessesByName("GarleVan");
                // No running GarleVan process means the tray is reported unhealthy.
                if (processes.Length < 1) return false;

                int minutesRunning = Convert.ToInt32(currtime.Subtract(processes.First().StartTime).TotalMinutes);

                if (minutesRunning > 5)
                {
                    // After 5 minutes of uptime, a TrayLastCheck older than 10 minutes fails the
                    // check. For example, a last check at 09:50 tested at 10:01 gives 11 minutes.
                    DateTime lastActivity = DateTime.ParseExact(RegistryUtils.GetValue("API", "TrayLastCheck"), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    int minutesSinceActivity = Convert.ToInt32(currtime.Subtract(lastActivity).TotalMinutes);

                    if (minutesSinceActivity > 10)
                    {
                        Log.WriteLine("Welfare check found it was over 10 minutes since last Tray activity.", true, 3, Logname);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error checking Tray status: " + ex.Message, true, 3, Logname);
                return false;
            }
        }

        public static bool Updater(string Logname = "PridaNor.log")
        {
            try
            {
                DateTime currtime = DateTime.Now;
                // There is no length check here, so when no EvviVex process is running, First
                // throws and the catch block returns false.
                Process[] processes = Process.GetProcessesByName("EvviVex");
                int minutesRunning = Convert.ToInt32(currtime.Subtract(processes.First().StartTime).TotalMinutes);

                if (minutesRunning > 5)
                {
                    // LastUpdaterEvent uses the same fixed timestamp format, with a 10-minute
                    // limit after a 5-minute grace period.
                    DateTime lastActivity = DateTime.ParseExact(RegistryUtils.GetValue("API", "LastUpdaterEvent"), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    int minutesSinceActivity = Convert.ToInt32(currtime.Subtract(lastActivity).TotalMinutes);

                    if (minutesSinceActivity > 10)
                    {
                        Log.WriteLine("Welfare check found it was over 10 minutes since last Updater activity.", true, 3, Logname);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error checking Updater status: " + ex.Message, true, 3, Logname);
                return false;
            }
        }
    }
}
