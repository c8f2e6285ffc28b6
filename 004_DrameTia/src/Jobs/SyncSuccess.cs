/*
 * Reports that a sync step finished. It picks the bearer token for the clinic, backdates the given
 * start time by seven minutes, and stores that time as the clinic's last-update markers in the
 * registry, the INI configuration and the Scheduling fields, choosing which markers by the job
 * name. It then builds a small JSON success message with the backdated time, the seconds since the
 * real start and optional timing statistics. That message is posted to the assigned sync server
 * only under a debug-level and record-count condition. Returns false when the time cannot be
 * parsed or any step throws, otherwise true.
 */
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl.Matchers;
using PridaNor.Helpers;
using DrameTia.Database;
using DrameTia.JSONDataOutput;
using DrameTia.Settings;
using System;
using System.Globalization;
using System.Linq;
using PridaNor.ConfigFileManagement;


namespace DrameTia.Jobs
{
	public class SyncSuccess
	{
		/// <summary>
		/// An empty time means now, which makes SecondsToRun close to zero.
		/// </summary>
		public static bool Sync(string JobData="", string time = "", int RecordsSent = 0
            , int SendingErrors = 0, int CurrentClinic = 1, DataProcessingStatistics tableStats = null ) 
		{//This is sent when a process has finished.
			if (string.IsNullOrEmpty(time))
			{
				time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			}
            // Keeps the unshifted start so SecondsToRun is measured from the real start, not from
            // the backdated value.
            string savedtime = time;

			try
			{
				//Stop timer if it is running
				if (tableStats != null)
				{
					tableStats.Elapsed();
				}

                //If the Database is not working, make sure messages are sent
                string[] datacloneupdates = { "appointments", "quarera/AGINGDATA", "quarera/APPOINTDATA", "clear_appointments",
                    "clear_patients", "clear_recalls", "historical_appointments", "insurance", "languages", "locations",
                    "patients", "procedures", "providers", "recalls", "patient_accounting" };
                // Contains on the array is an exact match, so a name like appointmentsync is not
                // replaced here.
                if (Config.DbAccessError && datacloneupdates.Contains(JobData) )
                {
                    JobData = "DatabaseConnectionError";
                    time = "";
                }


                // If no office matches, the token stays as it was; the registry branches below
                // then throw on clinic.id and the outer catch returns false.
                Office clinic = Office.GetOffice(CurrentClinic);
                if (clinic != null)
                {
                    if (string.IsNullOrEmpty(clinic.BearerToken))
                    {
                        Config.BearerToken = Config.DefaultBearerToken;
                    }
                    else
                    {
                        Config.BearerToken = clinic.BearerToken;
                    }
                }

                DateTime ts;
                try
                {
                    ts = DateTime.ParseExact(time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    // Example: 14:30:00 becomes 14:23:00, and a time shortly after midnight rolls
                    // back into the previous day.
                    ts = ts.AddMinutes(-7); // Going back 7 minutes on each sync
                    time = ts.ToString("yyyy-MM-dd HH:mm:ss");
                }
                catch (Exception ex)
                {
                    Program.WriteLine("Error converting: " + time + " to a date for: " + JobData + ". Error: " + ex.Message, false, 1);
                    ts = DateTime.Now.AddDays(-5); //5 days back for a failed update
                    time = ts.ToString("yyyy-MM-dd HH:mm:ss");
                    return false;
                }

                // Case-insensitive substring match; the registry gets LastUpdate and
                // LastInsuranceUpdate only, while Scheduling also gets LastHistoricalUpdate.
                if (JobData.ToLower().Contains("updatesforserver") )
                {
                    RegistryUtils.SetValue("Clinic-" + clinic.id.ToString(), "LastUpdate", time, false);
                    RegistryUtils.SetValue("Clinic-" + clinic.id.ToString(), "LastInsuranceUpdate", time, false);
                    Scheduling.LastUpdate = time;
                    Scheduling.LastHistoricalUpdate = time;
                    Scheduling.LastInsuranceUpdate = time;
                }
                else if (JobData.ToLower().Contains("initialsync") && !JobData.ToLower().Contains("starting")) {
					//only change the safeguards if we are sure there were no sending errors and we did send some records

					if (RecordsSent > 20 && SendingErrors == 0)
					{
                        // Each marker goes to the registry, then the INI file, then Scheduling, so
                        // all three stores hold the same backdated time.
                        RegistryUtils.SetValue("Clinic-" + clinic.id.ToString(), "LastUpdate", time, false);
                        RegistryUtils.SetValue("Clinic-" + clinic.id.ToString(), "LastFullUpdate", time, false);
                        RegistryUtils.SetValue("Clinic-" + clinic.id.ToString(), "LastInsuranceUpdate", time, false);
						RegistryUtils.SetValue("Clinic-" + clinic.id.ToString(), "LastHistoricalUpdate", time, false);

                        ConfigurationINI.ChangeConfigOption("Clinic-" + clinic.id.ToString(), "LastUpdate", time);
						ConfigurationINI.ChangeConfigOption("Clinic-" + clinic.id.ToString(), "LastFullUpdate", time);
						ConfigurationINI.ChangeConfigOption("Clinic-" + clinic.id.ToString(), "LastInsuranceUpdate", time);
						ConfigurationINI.ChangeConfigOption("Clinic-" + clinic.id.ToString(), "LastHistoricalUpdate", time);

						// LastPostJSON takes the actual current time, not the backdated one.
						Scheduling.LastPostJSON = DateTime.Now;
						Scheduling.LastUpdate = time;
						Scheduling.LastFullUpdate = time;
						Scheduling.LastHistoricalUpdate = time;
						Scheduling.LastInsuranceUpdate = time;

                        // A missing or false flag is set to true in both stores; a value already
                        // true is left as is.
                        if (RegistryUtils.GetValue("Clinic-" + clinic.id.ToString(), "InitialSyncCompleted", "DrameTia.log").ToLower() == "false" || string.IsNullOrEmpty(RegistryUtils.GetValue("Clinic-" + clinic.id.ToString(), "InitialSyncCompleted", "DrameTia.log")))
                        {
                            RegistryUtils.SetValue("Clinic-" + clinic.id.ToString(), "InitialSyncCompleted", "true", false);
                            ConfigurationINI.ChangeConfigOption("Clinic-" + clinic.id.ToString(), "InitialSyncCompleted", "true");
                        }

                        Program.WriteLine("InitialSync SyncSuccess: RecordsSent = " + RecordsSent.ToString() + " , SendingErrors = " + SendingErrors.ToString(), true);
					}
                    else
					Program.WriteLine("InitialSync SyncSuccess not updated: RecordsSent = " + RecordsSent.ToString() + " , SendingErrors = " + SendingErrors.ToString(), true);
				}
                else if (JobData.ToLower().Contains("appointmentsync") )
                {
                    // Appointment syncs refresh only LastPostJSON; no last-update markers move.
                    Scheduling.LastPostJSON = DateTime.Now;
                }

				string URI = SyncSettings.GarleVan.AssignedSyncServer;

                // Example: a start at 10:00:00 that reaches this line at 10:02:30 gives 150
                // seconds.
                DateTime t1 = DateTime.ParseExact(savedtime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                // Convert.ToInt32 rounds to the nearest whole second, with halves going to the
                // even number.
                string secondsToCompletion = Convert.ToInt32((DateTime.Now - t1).TotalSeconds).ToString();
				string stats = "";
				if (tableStats != null)
				{
					// Each statistic is embedded as a quoted string inside a nested stats object
					// that follows SecondsToRun.
					stats = ",\"stats\":{\"DatabaseQueryTime\":\"" + tableStats.DatabaseTime.ToString() + "\", \"Queries\": \"" 
                        + tableStats.DatabaseCounter.ToString() + "\", \"ProcessingTime\":\"" + tableStats.ProcessingTime.ToString() + "\", \"ProcessingPeriods\": \"" 
                        + tableStats.ProcessingCounter.ToString() + "\", \"SendingTime\":\"" 
                        + tableStats.SendingTime.ToString() + "\"}";
				}
				// The job name is the key and the backdated time its value, so a 10:00:00
				// appointmentsync start is sent as appointmentsync with that day's 09:53:00
				// timestamp.
				string json = "{\"" + JobData + "\": \"" + time + "\", \"SecondsToRun\":\"" + secondsToCompletion + "\" " + stats + " }";

                //we want to inform the server about a successful syncing, but we shouldn't if we are already overloading it.
                if (RegistryUtils.GetValue("Settings", "DebugLevel").Length > 5 && RecordsSent < 10)
				    PostJsonToServer.PostJSONData(URI + "/api/connector/syncsuccess", json, 1, CurrentClinic);
			}
            catch (Exception ex)
			{
				// Markers already written before the failure are not rolled back.
				Program.WriteLine("Error posting SyncSuccess: " + ex.Message, false, 1);
				return false;
			}

			return true;
		}

	}
}
