/*
 * Holds the two recurring incremental-sync jobs. UpdatesForServer pushes recent changes for each
 * enabled clinic by running a JSON task list through RunTaskFromJson, then goes back for patients
 * or appointments reported missing. Every few runs, gated by the shared SyncCounter and
 * LongSyncCounter, it also cleans old data and refreshes providers, languages and locations.
 * UpdatesFromServer pulls appointment updates and messages from the server for each clinic. Both
 * reset the shared Config record counters and set Config.BearerToken for each clinic before that
 * clinic's calls.
 */
using Quartz;
using PridaNor.Helpers;
using DrameTia.Database.OpenDental;
using DrameTia.Helpers;
using DrameTia.JSONDataSources;
using System;
using System.Threading;
using System.Threading.Tasks;
using PridaNor;

namespace DrameTia.Jobs.OpenDental
{
    /// <summary>
    /// Errors in a single clinic are caught inside the loop so the remaining clinics still run; an
    /// outer catch covers setup and anything thrown outside that inner try.
    /// </summary>
    public class UpdatesForServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            try
            {
                Config.SyncId = DateTime.Now;
                ScheduleManager.ScheduleBanner("Sending Updates to Server", "*");

                string nowString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Program.WriteLine(string.Format("Started at: {0}", DateTime.Now));
                Program.WriteLine("Min Date: " + SyncSettings.GarleVan.MinimumRecordDate);

                var skipSection = RegistryUtils.GetValue("SyncOptions", "SkipSection", "DrameTia.log");

                // Declared once for the whole run; if an exception is thrown before
                // RunTaskFromJson assigns it, the clinic is judged by the previous clinic's
                // result.
                bool Process = false;

                //-- if we've had more than 10 errors in a row through our core functionality. start over.
                if (Config.ErrorCount >= 10) { ScheduleManager.Reinitialize("UpdatesForServer Config.ErrorCount >= 10"); }

                try
                {
                    // Custom reports are fetched for office 1 before any per-clinic work, and a
                    // failure is only logged.
                    GetCustomReports.GetReports(false, 1);
                }
                catch(Exception thisException)
                {
                    Program.WriteLine("Failed GetCustomReports.GetReports: " + thisException.Message, true, 5, true);
                }

                // On a machine named "DEVHOST" the run ends here, after the reports but before any
                // clinic is synced and without advancing the sync counters.
                if (Config.computerName == "DEVHOST") { return Task.CompletedTask; }

                // Incremental counterpart of the InitialSync list: the patient, appointment,
                // procedure, accounting, recall and historical-data classes, all with InitialSync
                // 0 and IgnoreErrors set only on HistoricalData.
                string jsonTasks = @"[
                    {""NameSpace"":""DrameTia.Database.OpenDental"",""Tasks"":[
                        {""Class"":""Patients"",            ""Method"":""GetPatients"",		     ""ForceRestart"":0,	""InitialSync"":0},
                        {""Class"":""Appointments"",		""Method"":""GetAppointments"",		 ""ForceRestart"":0,	""InitialSync"":0},
                        {""Class"":""Procedures"",		    ""Method"":""GetProcedures"",		 ""ForceRestart"":0,	""InitialSync"":0},
                        { ""Class"":""PatientAccounting"",	""Method"":""GetPatientAccounting"", ""ForceRestart"":0,	""InitialSync"":0},
                        { ""Class"":""Recall"",		        ""Method"":""GetRecall"",		     ""ForceRestart"":0,	""InitialSync"":0},
                        { ""Class"":""HistoricalData"",		""Method"":""GetAppointments"",		 ""ForceRestart"":0,	""InitialSync"":0, ""IgnoreErrors"":1}
                    ]}]";

                // We need to do patients first in case there are any patients not yet sent to the server
                for (int i = 0; i < Config.Offices.Count; i++)
                {
                    Config.RecordsFound = 0;
                    Config.RecordsSent = 0;
                    Config.RecordsSentErrors = 0;
                    Config.ProcessingClinicCounter = 0;
                    Settings.Office office = Config.Offices[i];

                    if (office.ClinicEnabled != "true")
                        continue;

                    // Kept in shared Config for this clinic's calls; after the loop it still holds
                    // the last enabled clinic's token.
                    Config.BearerToken = office.BearerToken;

                    // Called outside the inner try, so an exception here goes to the outer catch
                    // and ends the run for all remaining clinics, skipping the counter increments.
                    HttpRequestService.GetMessages(office, false);

                        try
                        {
                            Program.WriteLine("Starting UpdatesForServer for clinic: " + office.ClinicName, false, 5, true);
                            ScheduleManager.preventOverlap("OpenDental UpdatesForServer");
                            Config.CurrentTask = "OpenDental UpdatesForServer";
                            Config.TaskInProgress = true;

                            Process = Helpers.General.RunTaskFromJson(jsonTasks, office);

                            // When patient ids were found missing, patients are fetched again with
                            // false, and appointments too only if that succeeds; a success here
                            // sets Process true even after a failed task list.
                            if (Config.Offices[i].MissingPatientIds.Count > 0)
                            {
                                Program.WriteLine("Going back to get missing patient info for clinic: " + office.ClinicName + " id: " + office.id.ToString(), false, 5, true);
                                if (Patients.GetPatients(false, office.id))
                                {
                                    Process = true;
                                    Appointments.GetAppointments(false, office.id);
                                }
                            }

                            // Patients are fetched again first if their ids are still missing,
                            // then appointments; procedures follow only if appointments succeed,
                            // and that success again sets Process true.
                            if (Config.Offices[i].MissingAppointmentIds.Count > 0)
                            {
                                Program.WriteLine("Going back to get missing appointment info for clinic: " + office.ClinicName + " id: " + office.id.ToString(), false, 5, true);

                                if (Config.Offices[i].MissingPatientIds.Count > 0)
                                {
                                    Patients.GetPatients(false, office.id);
                                }

                                if (Appointments.GetAppointments(false, office.id))
                                {
                                    Process = true;
                                    Procedures.GetProcedures(false, office.id);
                                }
                            }

                            // Cleanup runs when the shared counter reaches 5 or when Minutes, the
                            // minutes part of the uptime (0–59), is under 15; for example, 1 h 10
                            // min gives 10 and passes. The counter goes up once per run, so after
                            // a reset the runs see 1 to 4 and the fifth cleans. Because the reset
                            // happens inside the clinic loop, a counter-triggered run cleans only
                            // the first enabled clinic unless the uptime test also holds.
                            if (Config.SyncCounter >= 5 || Config.appUptime.Minutes < 15)
                            {
                                    try
                                    {
                                        Config.CurrentTask = "OpenDental UpdatesForServer Counter>=5";
                                        Settings.Office currentOffice = Config.Offices[i];
                                        // The cleaning notice is recorded against office 1
                                        // whichever clinic is being cleaned; the clinic is named
                                        // in the message.
                                        SyncSuccess.Sync("Cleaning Data For: " + currentOffice.ClinicName + ", " + currentOffice.ReferenceId + ", " + currentOffice.id.ToString(), nowString, Config.RecordsSent, Config.RecordsSentErrors, 1, null);
                                        var cleanStatus = CleanOld.CleanIt(false, currentOffice.id);
                                        // A failed clean marks this clinic's run as failed, so no
                                        // "updatesforserver" success is recorded for it; an
                                        // exception is only logged and leaves Process as it was.
                                        if (!cleanStatus) { Process = false; ErrorLogging.ScheduledTaskError("CleanOld.CleanIt", 30, false); }
                                    }
                                    catch (System.Exception ex)
                                    {
                                        Program.WriteLine("\n CleanOffice Had an Error: " + ex.Message, false);
                                    }
                                
                                Config.SyncCounter = 0;
                            }

                            // Same gating as the cleanup above for reference data: every 20 runs,
                            // or when the minutes part of the uptime is under 5. The reset inside
                            // the loop again limits counter-triggered refreshes to the first
                            // enabled clinic.
                            if (Config.LongSyncCounter >= 20 || Config.appUptime.Minutes < 5)
                            {
                                Config.CurrentTask = "OpenDental UpdatesForServer LongSyncCounter>=20";
                                Program.WriteLine("Config.LongSyncCounter=" + Config.LongSyncCounter + ", Config.appUptime.Minutes=" + Config.appUptime.Minutes + "", false);

                                if (!Providers.GetProviders(false, office.id)) { Process = false; ErrorLogging.ScheduledTaskError("Providers.GetProviders", 30, false); }
                                if (!Languages.GetLanguages(false, office.id)) { Process = false; ErrorLogging.ScheduledTaskError("Languages.GetLanguages", 30, false); }
                                if (!Locations.GetLocations(false, office.id)) { Process = false; ErrorLogging.ScheduledTaskError("Locations.GetLocations", 30, false); }
                                                                
                                Config.LongSyncCounter = 0;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Program.WriteLine("Error doing for loop over clinics on clinic " + office.ClinicName + ".  Error was: " + ex.Message, true, 5);
                            // The two-second pause follows any error for this clinic;
                            // TaskInProgress is cleared just after the catch so it does not stay
                            // set.
                            Thread.Sleep(2000);
                        }

                        Config.TaskInProgress = false;

                        if (Process)
                        {
                            // Recorded with the shared record counters, which were zeroed at the
                            // top of this clinic's iteration.
                            SyncSuccess.Sync("updatesforserver", nowString, Config.RecordsSent, Config.RecordsSentErrors, office.id, null);
                            Program.WriteLine("******************************** End UpdatesForServer ************************************");
                        }
                        else
                        {
                            Program.WriteLine("\n******************************** UpdatesForServer Had an Error ************************************\n");
                        }

                }

                // Advanced once per run after all clinics, not once per clinic; a run that ends
                // early does not advance them.
                Config.SyncCounter++;
                Config.LongSyncCounter++;
                Thread.Sleep(2000);

            }
            catch(Exception thisException)
            {
                Program.WriteLine("\nOuter error on OpenDental UpdatesForServer. Error: " + thisException.Message, true, 5);
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Pulls appointment updates and then messages from the server for each enabled clinic, setting
    /// Config.CurrentClinic and Config.BearerToken first. A failure of either call is logged and
    /// the loop moves to the next clinic. CurrentClinicCycle counts the enabled clinics and is
    /// reset to 1 afterwards.
    /// </summary>
    public class UpdatesFromServer : IJob
    {
        public virtual Task Execute(IJobExecutionContext context)
        {
            ScheduleManager.ScheduleBanner("Getting Appointment Updates and Messages from Server", "*");
            for (int i = 0; i < Config.Offices.Count; i++)
            {
                Config.RecordsFound = 0;
                Config.RecordsSent = 0;
                Config.RecordsSentErrors = 0;
                Config.ProcessingClinicCounter = 0;
                Settings.Office office = Config.Offices[i];

                if (office.ClinicEnabled != "true")
                    continue;

                Config.ProcessingClinicCounter = 0;
                Config.CurrentClinic = Config.Offices[i].id;

                Config.BearerToken = office.BearerToken;

                Program.WriteLine("Now getting Updates for office: " + office.ClinicName, true);

                try
                {
                    HttpRequestService.GetUpdates(office);
                    HttpRequestService.GetMessages(office, false);
                }
                catch (Exception thisException)
                {
                    Program.WriteLine("Problem getting messages or updates. Error: " + thisException.Message, true, 5);
                }

                Config.CurrentClinicCycle++;
            }

            Config.CurrentClinicCycle = 1;
            Program.WriteLine("******************************** End Appointment Updates and Messages from Server ************************************");

            return Task.CompletedTask;
        }
    }
}
