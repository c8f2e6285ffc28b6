/*
 * Sends the ids of current records to the sync endpoints so the server can clear ones it no longer
 * should hold. First it queries appointment visit ids from MinimumRecordDate onward, skipping rows
 * whose start time is '00:00:00'. When Config.SyncCounter is at least 5 or
 * Config.appUptime.Minutes is under 5, it also gathers patient ids. These are the people and
 * household members linked to an appointment in the last 36 months. It posts that same table to
 * both the patients and the recalls sync endpoints.
 */
using System;
using Quartz;
using DrameTia.Jobs;
using DrameTia.JSONDataOutput;
using DrameTia.Settings;
using Errors = PridaNor.Errors;

namespace DrameTia.Database.PracticeWorks
{
    class CleanOld
    {
        public static bool CleanIt(bool initialSync = false, int CurrentClinic = 1)
        {
            // Despite its name, thirtyDays ends up holding the date 36 months before now. It
            // serves as the lower bound for "recent" appointments in the patient query.
            string thirtyDays;
            DateTime time = DateTime.Now;
            time = time.AddMonths(-36);
            thirtyDays = time.ToString("yyyy-MM-dd");
            if (Config.stopProcess)
            {
                return true;
            }

            // The timestamp is read anew here, after the 36-month date has been computed from an
            // earlier reading.
            time = DateTime.Now;
            string lastUpdate = time.ToString("yyyy-MM-dd HH:mm:ss");

            // The appointment id result is assigned but then overwritten by the patient query
            // before it is read.
            var queryResponse = DataConnection.ExecuteQuery(@"SELECT ""visit id""                                AS reference_id
                FROM   ""appointments""
                        WHERE  Date >= '" + SqlText.Escape(SyncSettings.GarleVan.MinimumRecordDate) + @"' AND ""Start time"" != '00:00:00'",
                500000, "CleanAppointments", "/api/practicemanagement/sync/appointments", false, true, 0, "");

            // Checked again between the two queries so a stop request made during the first long
            // query ends the work before the second starts.
            if (Config.stopProcess)
            {
                return true;
            }
            if (Config.SyncCounter >= 5 || Config.appUptime.Minutes < 5)
            {
                Program.WriteLine("Doing Patients");

                if (Config.stopProcess)
                {
                    return true;
                }
                // The inner query takes each patient with an appointment after the 36-month date
                // and before the fixed 2060 cutoff. The right join keeps those ids even without a
                // patient file row. The left join on "lives w/ patient id" adds everyone who lives
                // with that patient. The CASE returns the household member's id when one exists,
                // else the patient's own. DISTINCT removes repeats.
                queryResponse = DataConnection.ExecuteQuery(@"SELECT DISTINCT
                        CASE
                          WHEN ps.""person id"" IS NULL THEN pf.""person id""
                          ELSE ps.""person id""
                        end AS reference_id
                    FROM   ""patient file"" AS pf
                       RIGHT JOIN (SELECT DISTINCT
                                     ""patient id"" AS hasappt,
                                      Max(date)    AS most_recent
                                   FROM   appointments
                                   WHERE  ""date"" < '2060-01-01 12:00:00'
                                          AND date > '" + thirtyDays + @"'
                                   GROUP  BY ""patient id"") AS ha
                               ON ha.hasappt = pf.""person id""
                       LEFT JOIN ""patient file"" AS ps
                              ON ha.hasappt = ps.""lives w/ patient id"" ",
                    500000, "CleanPatient", "/api/practicemanagement/sync/patients", true, false, 0, "");
                // A failed query returns its status, not patients, so nothing is cleared.
                if (queryResponse == "Error" || queryResponse == "TryAgain")
                {
                    return false;
                }

                // The same table of ids is posted to two endpoints below, so it is built once
                // here.
                var table1 = DatabaseTools.ToDataTable(queryResponse);
                Office Office = Office.GetOffice(1);

                var response = DatabaseTools.GenericReader(null, 500000, "/api/practicemanagement/sync/patients",
                    0, false, true, "", table1, "CleanRecalls", Office);

                if (response == "Success" || response == "No Results")
                {
                    SyncSuccess.Sync("clear_patients", lastUpdate, 0, 0, 1);
                }
                // The logged counts are row counts of the posted table, not figures taken from the
                // server response.
                Program.WriteLine("Total Patients synced: " + table1.Rows.Count, false, 10);


                // The recalls endpoint receives the patient id table, with "CleanRecalls" again as
                // the label. Its success is recorded independently of the patients post.
                response = DatabaseTools.GenericReader(null, 500000,
                    "/api/practicemanagement/sync/recalls", 0, false, true, "", table1,
                    "CleanRecalls", Office);

                Program.WriteLine("Total Recalls synced: " + table1.Rows.Count, false, 10);
                    
                if (response == "Success" || response == "No Results")
                {
                    SyncSuccess.Sync("clear_Recalls", lastUpdate, 0, 0, 1);
                }
            }
            // Also returns true when the patient step was skipped, or when either post answered
            // with something other than "Success" or "No Results".
            return true;
        }

    }
}
