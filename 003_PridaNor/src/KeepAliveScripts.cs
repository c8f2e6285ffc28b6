/*
 * Stops and restarts the GarleVan tray process and the GarleVan Windows service by polling their
 * state in bounded loops with fixed sleeps. CloseTray, StartTray, CloseService and StartService do
 * the work and let exceptions escape. CloseAll, RestartService and RestartTray chain them,
 * wrapping each step in its own try so that a throw in the first step still lets the second one
 * run. ForceRestartService and ForceRestartTray only set a "true" flag under the API registry key,
 * while ForceRestart sets both flags and also calls CreateServices.CheckService. Progress lines go
 * through Log.WriteLine at level 5, so they reach the log file only when DebugMode is on and
 * DebugLevel is at least 5.
 */
using PridaNor.Helpers;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace PridaNor
{
    /// <summary>
    /// Keep-alive helpers for the GarleVan tray process and service. Each retry loop gives up
    /// after five attempts and logs the failure instead of throwing.
    /// </summary>
    public class KeepAliveScripts
    {
        /// <summary>
        /// This counter is shared by every CloseTray call. CloseTray resets it on entry and on
        /// exit, and counts its passes over the process list in between.
        /// </summary>
        public static int retryCounter = 0;
        /// <summary>
        /// All steps run in order inside one try, so if setting a flag throws, the later steps are
        /// skipped and only the error line is logged. The registry calls and CheckService always
        /// use PridaNor.log, whatever Logname is.
        /// </summary>
        public static void ForceRestart(string Reason = "KeepAliveScripts", string Logname = "PridaNor.log")
        {
            try
            {
                RegistryUtils.SetValue("API", "RestartService", "true", false, "PridaNor.log");
                RegistryUtils.SetValue("API", "RestartTray", "true", false, "PridaNor.log");
                Log.WriteLine("Starting Force Restart Process for: " + Reason, false, 5, Logname);
                PridaNor.ProcessManagement.CreateServices.CheckService("RDUpdater", Reason, "PridaNor.log");
            }
            catch (Exception)
            {
                Log.WriteLine("Error doing Forced Restart for: " + Reason, false, 5, Logname);
            }
        }
        /// <summary>
        /// Each pass kills every GarleVan process and waits for it to exit. If some remain, the
        /// pass repeats at once without sleeping. If none remain, it sleeps 2 s, and the while
        /// check then catches any instance that reappeared. Trace with a process that keeps
        /// respawning: passes 1 to 5 raise the counter from 0 to 5, and pass 6 logs the failure, so
        /// there are at most six kill passes. Kill and WaitForExit are not wrapped, so their
        /// exceptions reach the caller.
        /// </summary>
        public static void CloseTray(string Reason = "", string Logname = "PridaNor.log")
        {
            // Reset on entry because the field is static, and an earlier call that threw mid-loop
            // never reached the reset at the end.
            retryCounter = 0;
            while (Process.GetProcessesByName("GarleVan").Length > 0)
            {
				// The list is fetched again rather than reused from the while check, so processes
				// started in between are included.
				foreach (Process p in Process.GetProcessesByName("GarleVan"))
				{
				    Log.WriteLine("Forcing kill of process " + p.Id + ": " + p.ProcessName + " for: " + Reason, false, 5, Logname);
					p.Kill();
					p.WaitForExit();
				}
                if (Process.GetProcessesByName("GarleVan").Length != 0 && retryCounter < 5)
                {
                    retryCounter++;
                    continue;
                }
                else if (retryCounter >= 5)
                {
                    Log.WriteLine("Failed to close Tray for: " + Reason, false, 5, Logname);
                    break;
                }
                Thread.Sleep(2000);
            }
            // PrintAlways forces this line into PridaNor.log even when debug mode is off.
            Log.WriteLine("Tray successfully closed for: " + Reason, true, 1);
            retryCounter = 0;
        }
        /// <summary>
        /// Always closes the tray first, so it acts as a restart even when the tray is already
        /// running. The local retryCounter hides the static field, so CloseTray's counting is
        /// unaffected. Up to five launches are tried, each followed by a 5 s wait, and the sixth
        /// check logs the failure, which is about 25 s in the worst case.
        /// </summary>
        public static void StartTray(string Reason = "KeepAliveScripts", string Logname = "PridaNor.log")
        {
            int retryCounter = 0;
            // Logname is not passed on, so CloseTray's lines go to its default file.
            CloseTray(Reason);
            while (Process.GetProcessesByName("GarleVan").Length == 0)
            {
                retryCounter += 1;
                if (retryCounter > 5)
                {
                    retryCounter = 0;
                    Log.WriteLine("Failed to start Tray for: " + Reason, false, 5, Logname);
                    break;
                }
                Log.WriteLine("Starting tray for: " + Reason, false, 5, Logname);
                // A missing executable under BasicInfo.RDPath makes Process.Start throw; the
                // exception leaves StartTray, and RestartTray catches it when StartTray is called
                // from there.
                Process.Start(BasicInfo.RDPath + "GarleVan.exe");
                Thread.Sleep(5000);
            }
        }
        /// <summary>
        /// Makes up to five Stop requests 5 s apart; a sixth pass with the service still not
        /// Stopped logs the failure.
        /// </summary>
        public static void CloseService(string Reason = "KeepAliveScripts", string Logname = "PridaNor.log")
        {
            int retryCounter = 0;
            ServiceController iSC = new ServiceController("GarleVan");
            while (iSC.Status != ServiceControllerStatus.Stopped)
            {
                retryCounter += 1;
                if (retryCounter > 5)
                {
                    Log.WriteLine("Failed to stop service for: " + Reason, false, 5, Logname);
                    break;
                }
                // ServiceController caches Status after its first read, so a new controller is
                // created each pass to make the next while check see the current state.
                iSC = new ServiceController("GarleVan");
                Log.WriteLine("Stoping service for: " + Reason, false, 5, Logname);
                // Stop can throw, for instance when the service does not exist; nothing here
                // catches it, so CloseAll or RestartService must.
                iSC.Stop();
                Thread.Sleep(5000);
            }
            Log.WriteLine("Service successfully closed for: " + Reason, true, 1);
        }
        /// <summary>
        /// Uses the same bounded loop as CloseService but waits 10 s per attempt, about 50 s in the
        /// worst case, and returns on failure without any further line.
        /// </summary>
        public static void StartService(string Reason = "KeepAliveScripts", string Logname = "PridaNor.log")
        {
            int retryCounter = 0;
            ServiceController iSC = new ServiceController("GarleVan");
            while (iSC.Status != ServiceControllerStatus.Running)
            {
                retryCounter += 1;
                if (retryCounter > 5)
                {
                    Log.WriteLine("Failed to start service for: " + Reason, false, 5, Logname);
                    return;
                }
                iSC = new ServiceController("GarleVan");
                // iSC serves only the fresh status read on the next while check, and the start
                // request goes through the separate iSC2.
                ServiceController iSC2 = new ServiceController("GarleVan");
                Log.WriteLine("Starting service for: " + Reason, false, 5, Logname);
                iSC2.Start();
                Thread.Sleep(10000);
            }
        }
        /// <summary>
        /// Closes the tray before the service. Logname reaches only the catch messages, because the
        /// inner calls log to their default file.
        /// </summary>
        public static void CloseAll(string Reason = "KeepAliveScripts", string Logname = "PridaNor.log")
        {
            try { CloseTray(Reason); } catch { Log.WriteLine("RDUpdater Error in the CloseTray for: " + Reason, false, 5, Logname); }
            try { CloseService(Reason); } catch { Log.WriteLine("RDUpdater Error in the CloseService for: " + Reason, false, 5, Logname); }
        }
        public static void RestartService(string Reason = "KeepAliveScripts", string Logname = "PridaNor.log")
        {
            try { CloseService(Reason); } catch { Log.WriteLine("RDUpdater Error in the CloseService for: " + Reason, false, 5, Logname); }
            try { StartService(Reason); } catch { Log.WriteLine("RDUpdater Error in the StartService for: " + Reason, false, 5, Logname); }
        }
        /// <summary>
        /// CloseTray runs twice here, once directly and once inside StartTray; after a successful
        /// first close, the second call finds no process and only logs success.
        /// </summary>
        public static void RestartTray(string Reason = "KeepAliveScripts", string Logname = "PridaNor.log")
        {
            try { CloseTray(Reason); } catch { Log.WriteLine("RDUpdater Error in the CloseTray for: " + Reason, false, 5, Logname); }
            try { StartTray(Reason); } catch { Log.WriteLine("RDUpdater Error in the StartTray for: " + Reason, false, 5, Logname); }
        }
        /// <summary>
        /// Only records the flag; the service itself is not touched here.
        /// </summary>
        public static void ForceRestartService(string Reason = "KeepAliveScripts", string Logname = "PridaNor.log")
        {
            try { RegistryUtils.SetValue("API", "RestartService", "true", false, "PridaNor.log"); } catch { Log.WriteLine("RDUpdater Error in the ForceCloseService for: " + Reason, false, 5, Logname); }
        }
        public static void ForceRestartTray(string Reason = "KeepAliveScripts", string Logname = "PridaNor.log")
        {
            try { RegistryUtils.SetValue("API", "RestartTray", "true", false, "PridaNor.log"); } catch { Log.WriteLine("RDUpdater Error in the ForceCloseTray for: " + Reason, false, 5, Logname); }
        }

    }
}
