/*
 * Builds the patient list and posts it. GetPatients first fetches all person rows without posting
 * them. It then calls PopulateIdLists to load two lists of patient ids tied to appointments, keeps
 * only patient rows whose id appears in the chosen list, and posts those in batches of 500 through
 * GenericReader. GetQuery supplies the patient SQL, and the static fields carry the id lists and
 * the choice of query form between calls.
 */
using DrameTia.Jobs;
using DrameTia.Settings;
using System;
using System.Data;
using System.Linq;

namespace DrameTia.Database.PracticeWorks
{
    class Patients
    {
        /// <summary>
        /// Ids from appointments in the last 36 months, used on an initial sync; refilled on every
        /// GetPatients call.
        /// </summary>
        public static DataTable PatIdList = new DataTable();
        /// <summary>
        /// Ids from appointments between 5 days ago and 30 days ahead, used on regular syncs.
        /// </summary>
        public static DataTable ShortList = new DataTable();
        /// <summary>
        /// Once set it stays true for the life of the process, so every later call skips the first
        /// query form and goes straight to the one without Person.CellPhone.
        /// </summary>
        public static bool doSecondQuery = false;

        public static bool GetPatients(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) { return true; }
            Office ThisOffice = Office.GetOffice(1);
            // Captured before any query runs, so the recorded sync time is the start of this run.
            String syncDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            string response = "";
            if (!doSecondQuery)
            {
                response = DataConnection.ExecuteQuery(GetQuery(true, initialSync), 50000, "PatientsPrep", "/api/practicemanagement/patients", true, false);
            }

            // A "TryAgain" from the first query form reruns it with Person.filler in place of
            // Person.CellPhone as wireless_phone.
            if (doSecondQuery || response == "TryAgain")
            {
                response = DataConnection.ExecuteQuery(GetQuery(false, initialSync), 50000, "PatientsPrep", "/api/practicemanagement/patients", true, false);
                doSecondQuery = true;
            }

            // Must run before the joins below, because it fills the id lists they read.
            PopulateIdLists();

            DataTable Patients = DatabaseTools.ToDataTable(response);
            DataTable PatientsLimited = new DataTable();
            // The inner join on reference_id against PatientId drops every patient whose id is not
            // in the chosen list. Distinct removes the repeats that duplicate ids in the list
            // would produce.
            if (initialSync)
            {
                PatientsLimited = CustomLINQtoDataSetMethods.ToDataTable(Patients.AsEnumerable()
                                            .Join(PatIdList.AsEnumerable(),
                                                    t1 => (string)t1["reference_id"], t2 => (string)t2["PatientId"],
                                                    (t1, t2) => t1).Distinct());
            }
            else
            {
                PatientsLimited = CustomLINQtoDataSetMethods.ToDataTable(Patients.AsEnumerable()
                                            .Join(ShortList.AsEnumerable(),
                                                    t1 => (string)t1["reference_id"], t2 => (string)t2["PatientId"],
                                                    (t1, t2) => t1).Distinct());
            }
            
            Program.WriteLine("Patients: " + Patients.Rows.Count.ToString(), false);
            Program.WriteLine("PatIdList: " + PatIdList.Rows.Count.ToString(), false);
            Program.WriteLine("ShortList: " + ShortList.Rows.Count.ToString(), false);
            Program.WriteLine("PatientsLimited: " + PatientsLimited.Rows.Count.ToString(), false);

            // Posts the filtered rows 500 at a time. A response containing "error" in any case
            // makes the method return false without recording the sync.
            response = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/patients", 0, false, true, "", PatientsLimited, "Patients", ThisOffice);

            if (response.ToLower().Contains("error")) { return false; }
            else if (response == "Success" || response == "No Results")
            {
                SyncSuccess.Sync("patients", syncDate, 0, 0, 1);
            }

            return true;
        }

        public static void PopulateIdLists()
        {
            // For each patient with an appointment in the window, returns the ids of people whose
            // "lives w/ patient id" points at that patient, or the patient's own id when no one
            // does. For example, if patient 100 had an appointment and people 101 and 102 live
            // with 100, the rows are 101 and 102; if no one lives with 100, the row is 100. The
            // window runs from 36 months ago up to a fixed 2060 cutoff.
            String PatIDsQuery = @"SELECT DISTINCT CASE
                          WHEN ps.""person id"" IS NULL THEN pf.""person id""
                          ELSE ps.""person id""
                        end AS PatientId
                    FROM   ""patient file"" AS pf
                           RIGHT JOIN (SELECT DISTINCT ""patient id"" AS hasappt,
                                                       Max(date)    AS most_recent
                                       FROM   appointments
                                       WHERE  ""date"" < '2060-01-01 12:00:00'
                                              AND date > '" + DateTime.Now.AddMonths(-36).ToString("yyyy-MM-dd") + @"'
                                       GROUP  BY ""patient id"") AS ha
                                   ON ha.hasappt = pf.""person id""
                           LEFT JOIN ""patient file"" AS ps
                                  ON ha.hasappt = ps.""lives w/ patient id"" ";

            PatIdList = DatabaseTools.ToDataTable(DataConnection.ExecuteQuery(PatIDsQuery, 500000, "PatIdList", "/api/practicemanagement/patients", true, false));

            // Same household expansion as above, but only for appointments dated after 5 days ago
            // and before 30 days from now.
            String ShortPatList = @"SELECT DISTINCT CASE
                          WHEN ps.""person id"" IS NULL THEN pf.""person id""
                          ELSE ps.""person id""
                        end AS PatientId
                    FROM   ""patient file"" AS pf
                           RIGHT JOIN (SELECT DISTINCT ""patient id"" AS hasappt,
                                                       Max(date)    AS most_recent
                                       FROM   appointments
                                       WHERE  ""date"" < '" + DateTime.Now.AddDays(30).ToString("yyyy-MM-dd") + @"'
                                              AND date > '" + DateTime.Now.AddDays(-5).ToString("yyyy-MM-dd") + @"'
                                       GROUP  BY ""patient id"") AS ha
                                   ON ha.hasappt = pf.""person id""
                           LEFT JOIN ""patient file"" AS ps
                                  ON ha.hasappt = ps.""lives w/ patient id"" ";

            ShortList = DatabaseTools.ToDataTable(DataConnection.ExecuteQuery(ShortPatList, 500000, "ShortList", "/api/practicemanagement/patients", true, false));
        }

        /// <summary>
        /// wirelessFilter picks the wireless_phone column: Person.CellPhone when true,
        /// Person.filler when false.
        /// </summary>
        public static String GetQuery(bool wirelessFilter, bool dateFilter)
        {
            String FilterField = "Person.filler";
            if (wirelessFilter == true)
            {
                FilterField = "Person.CellPhone";
            }

            // parent_id and family_id come from the patient's "lives w/ patient id". With
            // family_id 7, person 7 gets parent_id NULL and family_id 7, while person 8 gets
            // parent_id 7 and family_id 7. A person with family_id 0 or no patient row gets their
            // own id for both. reference_status is '2' when person type exceeds 62, otherwise '0'.
            // Dates are built as zero-padded text, so a birthdate of 2001-03-09 comes out as
            // '2001-03-09'.
            return @"SELECT
                              Person.""person id"" AS reference_id,
                              CASE
                                WHEN Patient.family_id > 0
                                  THEN CASE WHEN Patient.family_id = Person.""person id"" THEN NULL ELSE Patient.family_id END
                                ELSE Person.""person id""
                              END AS parent_id,
                              CASE
                                WHEN Patient.family_id > 0 THEN Patient.family_id
                                ELSE Person.""person id""
                              END AS family_id,
                              Person.""last name""  AS last_name,
                              Person.""first name"" AS first_name,
                              CASE WHEN Person.""person type"" > 62 THEN '2' ELSE '0' END AS reference_status,
                              sex AS gender,

                              /* birthday: YYYY-MM-DD */
                              CONCAT(
                                CONCAT(
                                  CONCAT(CAST(DATEPART(year, Person.birthdate) AS VARCHAR(4)), '-'),
                                  RIGHT(CONCAT('0', CAST(DATEPART(month, Person.birthdate) AS VARCHAR(2))), 2)
                                ),
                                CONCAT('-', RIGHT(CONCAT('0', CAST(DATEPART(day, Person.birthdate) AS VARCHAR(2))), 2))
                              ) AS birthday,

                              primarylanguage AS language_code,
                              address AS address,
                              ""address 2"" AS address2,
                              city AS city,
                              state AS state,
                              zip AS zip,
                              Person.""home phone""   AS home_phone,
                              Person.""work phone 1"" AS work_phone,
                              " + FilterField + @"  AS wireless_phone,

                              Patient.family_id AS guarantor,
                              ""email address"" AS email,
                              first_visit,
                              patient_alert,
                              appointment_missed
                            FROM ""person file"" AS Person
                            LEFT JOIN (
                              SELECT
                                ""person id""             AS pat_id,
                                ""lives w/ patient id""   AS family_id,

                                /* first_visit: YYYY-MM-DD */
                                CONCAT(
                                  CONCAT(
                                    CONCAT(CAST(DATEPART(year, ""first treated"") AS VARCHAR(4)), '-'),
                                    RIGHT(CONCAT('0', CAST(DATEPART(month, ""first treated"") AS VARCHAR(2))), 2)
                                  ),
                                  CONCAT('-', RIGHT(CONCAT('0', CAST(DATEPART(day, ""first treated"") AS VARCHAR(2))), 2))
                                ) AS first_visit,

                                ""pre medication req""  AS patient_alert,
                                ""cancel fail count""   AS appointment_missed
                              FROM ""patient file""
                            ) AS Patient
                              ON Person.""person id"" = Patient.pat_id
                            LEFT JOIN (
                              SELECT ""patient id"", COUNT(""patient id"") AS apoin
                              FROM appointments
                              GROUP BY ""patient id""
                            ) AS total_appointments
                              ON Person.""person id"" = total_appointments.""patient id"";

                      ";
        }

    }
}
