/*
 * Fetches runtime settings for one office from a remote API and writes them into shared static
 * state: Config, Scheduling, SyncSettings.GarleVan, LastSync, the office object, the INI file and
 * the registry. Sync frequencies are settled in a fixed order: server values or defaults first,
 * then INI overrides, then the debug registry override, then operating-mode scaling, so each later
 * stage acts on the result of the earlier ones. In init-only mode the method stops once the
 * settings are applied. Otherwise it may launch an updater or tray upgrade, run the service and
 * sync commands, and then attempt an application or custom-connector upgrade that can end the
 * process. Errors are logged and never rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PridaNor;
using DrameTia.Settings;
using DrameTia.Database;
using DrameTia.JSONDataSources;
using DrameTia.JSONDataOutput;
using Advantage.Data.Provider;

namespace DrameTia.JSONDataSources
{
    public static class ProcessGetAssignedWrite
    {
        public static bool BackupInProgress = false;

        /// <summary>
        /// Counts calendar-month steps between two dates and ignores the day of the month, so
        /// argument order does not matter: for January of one year against March three years later,
        /// (1-3)+12*(-3) = -38, returned as 38.
        /// </summary>
        public static int MonthDifference(DateTime lValue, DateTime rValue)
        {
            return Math.Abs((lValue.Month - rValue.Month) + 12 * (lValue.Year - rValue.Year));
        }

        /// <summary>
        /// Converts the payload to a JObject and drops the apird_token property so the token never
        /// reaches log text. The output is single-line JSON, and a payload without the property
        /// serializes unchanged.
        /// </summary>
        private static string SerializeWithoutToken(HttpRequestService.Data data)
        {
            var json = Newtonsoft.Json.Linq.JObject.FromObject(data);
            json.Remove("apird_token");
            return json.ToString(Newtonsoft.Json.Formatting.None);
        }
      
        /// <summary>
        /// A null Office falls back to the one returned by Office.GetOffice(1). InitOnly applies
        /// settings only and skips upgrades and commands.
        /// </summary>
        public static void ProcessAssignedWrite(Office Office = null, bool InitOnly = false) 
        {
            HttpRequestService.RootObject APIDataObject = null;
            HttpRequestService.Data OtherData = null;
            // Carries OtherData.extra through to ServiceCommands.ServiceCommand at the end of the
            // run.
            string extra = ""; 
            string tray_url = "";
            string updater_url = "";


            try 
            {
                if (Office == null) 
                {
                    Office = Office.GetOffice(1);
                }

                if (InitOnly)
                {
                    Program.WriteLine("**************************************** RuntimeInfo Initialization for " + Office.ClinicName + " ****************************************");
                    Program.WriteLine(string.Format("Retrieving assigned_write and about at: {0}", DateTime.Now));
                }
                else
                {
                    Program.WriteLine("**************************************** RuntimeInfo for " + Office.ClinicName + "  ****************************************");
                    Program.WriteLine(string.Format("Retrieving assigned_write and about at: {0}", DateTime.Now));
                }
                
                try
                {
                    // A null response is logged further down and ends the run with no setting
                    // changed.
                    APIDataObject = HttpRequestService.GetAssignedWrite(Office);
                    Program.WriteLine("HttpRequestService.GetAssignedWrite retrieval Finished", false, 10);
                    if (APIDataObject != null) 
                    {
                        OtherData = APIDataObject.data;

                        extra = (!string.IsNullOrEmpty(OtherData.extra) ? OtherData.extra : "");

                        // Empty fields fall back to a default server and a load of 1. Invariant
                        // culture makes "0.75" parse the same whatever the machine's decimal
                        // separator is.
                        SyncSettings.GarleVan.AssignedSyncServer = (!string.IsNullOrEmpty(OtherData.host) ? OtherData.host : "https://sync-server.example");
                        SyncSettings.GarleVan.SyncServerLoad = (!string.IsNullOrEmpty(OtherData.server_load) ? float.Parse(OtherData.server_load, CultureInfo.InvariantCulture.NumberFormat) : 1);

                        // Defaults are check 3, read 5, write 5. A non-numeric string makes
                        // Convert.ToInt32 throw, the catch further down then logs and returns, and
                        // every assignment after the failing one is skipped.
                        Scheduling.CheckFrequency = !string.IsNullOrEmpty(OtherData.sync_check) ? Convert.ToInt32(OtherData.sync_check) : 3;
                        Scheduling.ReadFrequency = !string.IsNullOrEmpty(OtherData.sync_interval_read) ? Convert.ToInt32(OtherData.sync_interval_read) : 5;
                        Scheduling.WriteFrequency = !string.IsNullOrEmpty(OtherData.sync_interval_write) ? Convert.ToInt32(OtherData.sync_interval_write) : 5;

                        // Any INI value other than "false" (case-insensitive) replaces the
                        // server's frequency, so it must be an integer or the whole run aborts
                        // through the outer catch.
                        if(Config.INIConfig["SyncOptions"]["OverrideWriteFrequency"].ToLower() != "false") 
                        {
                            Scheduling.WriteFrequency = Convert.ToInt32(Config.INIConfig["SyncOptions"]["OverrideWriteFrequency"]);
                        }
                        if (Config.INIConfig["SyncOptions"]["OverrideReadFrequency"].ToLower() != "false")
                        {
                            Scheduling.ReadFrequency = Convert.ToInt32(Config.INIConfig["SyncOptions"]["OverrideReadFrequency"]);
                        }

                        SyncSettings.GarleVan.PageSize = (!string.IsNullOrEmpty(OtherData.pagination_limit) ? Convert.ToInt32(OtherData.pagination_limit) : 500);

                        // Both cutoffs are measured back from the current local time: three months
                        // for regular records and three years for historical ones, stored as
                        // "yyyy-MM-dd HH:mm:ss" strings.
                        var tmpDate = DateTime.Now;
                        tmpDate = tmpDate.AddMonths(-3);
                        SyncSettings.GarleVan.MinimumRecordDate = tmpDate.ToString("yyyy-MM-dd HH:mm:ss");

                        tmpDate = DateTime.Now;
                        tmpDate = tmpDate.AddYears(-3);
                        SyncSettings.GarleVan.HistoricalMinimumRecordDate = tmpDate.ToString("yyyy-MM-dd HH:mm:ss");

                        // Office id "3" is treated like a missing id. The token is not saved for
                        // it, and the same test maps it to "000" below.
                        if (!string.IsNullOrEmpty(OtherData.apird_token) && OtherData.office_id != "3")
                        {
                            PridaNor.ConfigFileManagement.ConfigurationINI.ChangeConfigOption("Clinic-" + Office.id.ToString(), "APIToken", OtherData.apird_token.ToString());
                        }

                        Program.WriteLine("HttpRequestService.GetAssignedWrite processing stage 2", false, 10);

                        // The && keeps DebugLevel from being parsed unless DebugMode is "true".
                        // The forced 2/1/1 values can still be scaled by the operating mode below,
                        // so debug plus "test" gives a read frequency of 10.
                        if (PridaNor.Helpers.RegistryUtils.GetValue("Settings", "DebugMode") == "true" && Convert.ToInt32(PridaNor.Helpers.RegistryUtils.GetValue("Settings", "DebugLevel")) > 9) 
                        {
                            Scheduling.ReadFrequency = 2;
                            Scheduling.WriteFrequency = 1;
                            Scheduling.CheckFrequency = 1;
                        }
                        
                        // A failure in this block is logged, but the last_sync copy, upgrades and
                        // commands still run.
                        try
                        {
                            // Lower-casing makes the "live"/"test" comparisons below and the
                            // command dispatch case-insensitive. Missing values become empty
                            // strings.
                            Config.Sync = (!string.IsNullOrEmpty(OtherData.sync) ? OtherData.sync.ToLower() : "");
                            Config.UpgradeURL = (!string.IsNullOrEmpty(OtherData.url) ? OtherData.url : "");
                            Config.service_command = (!string.IsNullOrEmpty(OtherData.service_command) ? OtherData.service_command.ToLower() : "");
                            Config.tray_command = (!string.IsNullOrEmpty(OtherData.tray_command) ? OtherData.tray_command.ToLower() : "");
                            Config.OperatingMode = (!string.IsNullOrEmpty(OtherData.operating_mode) ? OtherData.operating_mode.ToLower() : "");
                            Config.RdOfficeId = (!string.IsNullOrEmpty(OtherData.office_id) && OtherData.office_id != "3" ? OtherData.office_id : "000");
                            Office.RdOfficeId = (!string.IsNullOrEmpty(OtherData.office_id) && OtherData.office_id != "3" ? OtherData.office_id : "000");

                            // An empty ignore_locations clears any earlier value on the office to
                            // null instead of leaving it as it was.
                            Office.IgnoreLocations = (!string.IsNullOrEmpty(OtherData.ignore_locations) ? OtherData.ignore_locations : null);

                            // "test" multiplies read by 5 and write and check by 2, so the
                            // defaults 5/5/3 become 25/10/6. "longtest" uses 10/10/3 to give
                            // 50/50/9. "fastdebug" fixes them at 2/2/1. "live", an empty mode and
                            // any other value leave them unchanged.
                            if (Config.OperatingMode != "live") 
                            {
                                if (Config.OperatingMode == "test") 
                                {
                                    Scheduling.ReadFrequency = Scheduling.ReadFrequency * 5;
                                    Scheduling.WriteFrequency = Scheduling.WriteFrequency * 2;
                                    Scheduling.CheckFrequency = Scheduling.CheckFrequency * 2;
                                }
                                else if (Config.OperatingMode == "longtest") 
                                {
                                    Scheduling.ReadFrequency = Scheduling.ReadFrequency * 10;
                                    Scheduling.WriteFrequency = Scheduling.WriteFrequency * 10;
                                    Scheduling.CheckFrequency = Scheduling.CheckFrequency * 3;
                                }
                                else if (Config.OperatingMode == "fastdebug") 
                                {
                                    Scheduling.ReadFrequency = 2;
                                    Scheduling.WriteFrequency = 2;
                                    Scheduling.CheckFrequency = 1;
                                }
                            }

                            // The historical cutoff was set exactly three years back just above,
                            // so this yields 36.
                            if (!string.IsNullOrEmpty(SyncSettings.GarleVan.HistoricalMinimumRecordDate)) 
                            {
                                DateTime old = DateTime.Parse(SyncSettings.GarleVan.HistoricalMinimumRecordDate);
                                DateTime now = DateTime.Now;
                                SyncSettings.GarleVan.HistoricalMonthCount = MonthDifference(old, now);
                            }
                        
                            Program.WriteLine("HttpRequestService.GetAssignedWrite processing stage 3", false, 10);


                            //Update the Registry
                            PridaNor.Helpers.RegistryUtils.SetValue("Clinic-" + Office.id.ToString(), "RdOfficeID", (!string.IsNullOrEmpty(OtherData.office_id) && OtherData.office_id != "3" ? OtherData.office_id : "000"));
                            // Every office writes to the same shared API OfficeID key, so after
                            // several offices run it holds the id of the last one.
                            PridaNor.Helpers.RegistryUtils.SetValue("API", "OfficeID", (!string.IsNullOrEmpty(OtherData.office_id) && OtherData.office_id != "3" ? OtherData.office_id : "000"));
                        } 
                        catch (Exception e) 
                        {
                            // Passes the office bearer token along with the error report.
                            Errors.GeneralException(e, "Service ProcessAssignedWrite ", "Exception during 2nd half", "", Office.BearerToken);
                        }

                        try 
                        {
                            // The fields are copied only when the server sends last_sync.
                            // Otherwise LastSync keeps its previous timestamps.
                            if (OtherData.last_sync != null) 
                            {
                                LastSync.patients = OtherData.last_sync.patients;
                                LastSync.accounting = OtherData.last_sync.accounting;
                                LastSync.appointments = OtherData.last_sync.appointments;
                                LastSync.procedures = OtherData.last_sync.procedures;
                                LastSync.recall = OtherData.last_sync.recall;
                                LastSync.historical = OtherData.last_sync.historical;
                                LastSync.insurance = OtherData.last_sync.insurance;
                                LastSync.updates = OtherData.last_sync.updates;
                                LastSync.clean = OtherData.last_sync.clean;
                            }
                        }
                        catch (Exception e) 
                        {
                            Errors.GeneralException(e, "Service ProcessAssignedWrite", "Exception during Assigning Update Times", "", Office.BearerToken);
                        }
                    } 
                    else 
                    {
                        // Returns before the closing banner, so no upgrade or command runs for
                        // this office.
                        Program.WriteLine("AssignedWrite Returned null", write2Screen: true);
                        return;
                    }
                } 
                catch (Exception e) 
                {
                    // If the failure happened after OtherData was assigned, the partial response
                    // is attached with its token stripped. Returning here means a bad response
                    // never reaches the upgrade or command steps.
                    Errors.GeneralException(e, "Service ProcessAssignedWrite", "Exception during GetRuntimeInfo", 
                                            (OtherData != null ? SerializeWithoutToken(OtherData) : ""), Office.BearerToken);
                    return;
                }

                Program.WriteLine("HttpRequestService.GetAssignedWrite processing stage 4", false, 10);

                // Initialization stops after the settings are applied. Upgrades and commands are
                // left for a later non-init run.
                if(InitOnly) 
                {
                    Program.WriteLine(string.Format("Finished Initialization phase at: {0}", DateTime.Now));
                    Program.WriteLine("**************************************** End RuntimeInfo Initialization for " + Office.ClinicName + "  ****************************************");
                    return;
                }           
                else 
                {
                    try 
                    {
                        if (OtherData == null) 
                        {
                            return;
                        }

                        tray_url = (!string.IsNullOrEmpty(OtherData.tray_url) ? OtherData.tray_url : "");
                        updater_url = (!string.IsNullOrEmpty(OtherData.updater_url) ? OtherData.updater_url : "");

                        // The updater URL takes precedence over the tray URL. Either one ends this
                        // run right after launching, which skips the service and sync commands and
                        // the main upgrade.
                        if (!string.IsNullOrEmpty(updater_url))
                        {
                            Program.WriteLine("Running individual upgrade on Updater, with URL: " + updater_url, write2Screen: true);
                            PridaNor.Http.Upgrade.Updater(updater_url);
                            return;
                        }
                        else if (!string.IsNullOrEmpty(tray_url))
                        {
                            Program.WriteLine("Running individual upgrade on Tray, with URL: " + tray_url, write2Screen: true);
                            PridaNor.Http.Upgrade.Tray(tray_url);
                            return;
                        }

                        Program.WriteLine("HttpRequestService.GetAssignedWrite processing stage 5", false, 10);
                    }
                    catch (Exception upgraderError)
                    {
                        // A failed upgrade is logged and processing continues to the commands. The
                        // inner try covers serialization itself throwing on a malformed response.
                        try
                        {
                            Program.WriteLine("Error running individual upgrade. Returned response from server was " + SerializeWithoutToken(OtherData) + "\n Error Mesage is: " + upgraderError.Message, write2Screen: true);
                        }
                        catch (Exception jsonError)
                        {
                            Program.WriteLine("Seems to be an error with the JSON response from server. Error Mesage is: " + jsonError.Message, write2Screen: true);
                        }
                    }

                    try 
                    {
                        // The service command runs before the sync command. If it throws, the sync
                        // command is skipped for this run and only the message is logged.
                        ServiceCommands.ServiceCommand(Config.service_command, extra);
                        SyncCommands.SyncCommand(Config.Sync, OtherData);
                        Program.WriteLine("HttpRequestService.GetAssignedWrite processing stage 6", false, 10);
                    } 
                    catch (Exception webEx) 
                    {
                        Program.WriteLine("Error running Sync or Service Commands: " + webEx.Message, write2Screen: true);
                    }

                    // A successful upgrade ends the whole process with exit code 0. A failed one
                    // returns without the closing banner. The custom connector is only considered
                    // when there is no upgrade URL or updates are ignored.
                    if (!string.IsNullOrEmpty(Config.UpgradeURL) && !Config.IgnoreUpdates) 
                    {
                        if (PridaNor.Helpers.Upgrade.DoUpgrade(Config.UpgradeURL)) 
                        {
                            Environment.Exit(0);
                        }
                        return;
                    }
                    else if (!string.IsNullOrEmpty(OtherData.custom_connector)) 
                    {
                        // Handled the same way as the main upgrade: the process exits on success,
                        // and on failure the method returns early.
                        Program.WriteLine("Custom Connector just for you!");
                        if (PridaNor.Helpers.Upgrade.DoUpgrade(OtherData.custom_connector)) 
                        {
                            Environment.Exit(0);
                        }

                        Program.WriteLine("HttpRequestService.GetAssignedWrite processing stage 7", false, 10);
                        return;
                    }  
                    else 
                    {
                         // The closing banner is reached only when no upgrade URL or custom
                         // connector applied.
                         Program.WriteLine(string.Format("Finished at: {0}", DateTime.Now));
                         Program.WriteLine("**************************************** End RuntimeInfo for " + Office.ClinicName + "  ****************************************");
                    }
                }               
            } 
            catch (Exception ex) 
            {
                // Catches failures outside the inner blocks, such as resolving the office or an
                // exception thrown from one of the inner catch handlers. Only the message is
                // written.
                Program.WriteLine("Error running main ProcessAssignedWrite. Error Mesage is: " + ex.Message, write2Screen: true);
            }
        }
    }
}
