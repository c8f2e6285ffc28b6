/*
 * Builds a recall query over the patient file, runs it, keeps only rows whose patient is in the
 * known patient id list, and uploads those rows to the recalls endpoint for office 1. Each row's
 * due date comes from adding the patient's recall cycle value, as months, to the last recall date.
 * The previous date is the last recall date, and the scheduled date is the latest qualifying
 * recall appointment. A recall interval string such as "6 MONTH" and the type from the linked tx
 * code description are added as well. The sync time is taken before any query runs and is stored
 * only when the upload reports "Success" or "No Results".
 */
using System;
using System.Data;
using System.Linq;
using DrameTia.Settings;
using DrameTia.Jobs;

namespace DrameTia.Database.PracticeWorks
{
    class Recall
    {
        public static bool GetRecall(bool initialSync = false, int CurrentClinic = 1)
        {
            // A stop request returns true, so callers treat the skipped step as not failed.
            if (Config.stopProcess)
                return true;

            string datetimesync = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Each date is built as text: the month and day get a leading '0' and then keep only
            // the rightmost two characters, so 7 becomes '07' and 12 stays '12'. The appointment
            // subquery takes the latest recall appointment per patient between the historical
            // minimum date and a fixed upper bound. That minimum date has any single quotes
            // doubled before it is put inside the SQL literal. The outer WHERE drops rows whose
            // type is null, which is the case when the tx code join finds no match.
            string q_intro = @"SELECT * FROM (
                                                            SELECT
                                                                Patient.""person id"" AS reference_id,
                                                                Patient.""person id"" AS patient_reference_id,

                                                                /* due_at: YYYY-MM-DD */
                                                                CONCAT(
                                                                    CONCAT(
                                                                        CAST(DATEPART(year, DATEADD(month, Patient.""recall cycle days"", Patient.""last recall date"")) AS VARCHAR(4)),
                                                                        '-'
                                                                    ),
                                                                    CONCAT(
                                                                        RIGHT(CONCAT('0', CAST(DATEPART(month, DATEADD(month, Patient.""recall cycle days"", Patient.""last recall date"")) AS VARCHAR(2))), 2),
                                                                        CONCAT('-', RIGHT(CONCAT('0', CAST(DATEPART(day, DATEADD(month, Patient.""recall cycle days"", Patient.""last recall date"")) AS VARCHAR(2))), 2))
                                                                    )
                                                                ) AS due_at,

                                                                /* previous_at: YYYY-MM-DD */
                                                                CONCAT(
                                                                    CONCAT(
                                                                        CAST(DATEPART(year, Patient.""last recall date"") AS VARCHAR(4)),
                                                                        '-'
                                                                    ),
                                                                    CONCAT(
                                                                        RIGHT(CONCAT('0', CAST(DATEPART(month, Patient.""last recall date"") AS VARCHAR(2))), 2),
                                                                        CONCAT('-', RIGHT(CONCAT('0', CAST(DATEPART(day, Patient.""last recall date"") AS VARCHAR(2))), 2))
                                                                    )
                                                                ) AS previous_at,

                                                                /* recall_interval like: '6 MONTH' */
                                                                CONCAT(CAST(Patient.""recall cycle days"" AS VARCHAR(11)), ' MONTH') AS recall_interval,

                                                                '0' AS reference_status,

                                                                /* scheduled_at (from last recall appt): YYYY-MM-DD */
                                                                CONCAT(
                                                                    CONCAT(
                                                                        CAST(DATEPART(year, max_recall_date) AS VARCHAR(4)),
                                                                        '-'
                                                                    ),
                                                                    CONCAT(
                                                                        RIGHT(CONCAT('0', CAST(DATEPART(month, max_recall_date) AS VARCHAR(2))), 2),
                                                                        CONCAT('-', RIGHT(CONCAT('0', CAST(DATEPART(day, max_recall_date) AS VARCHAR(2))), 2))
                                                                    )
                                                                ) AS scheduled_at,

                                                                codenames.description AS type

                                                            FROM ""patient file"" AS Patient
                                                            LEFT JOIN (
                                                                SELECT
                                                                    MAX(""date"") AS max_recall_date,
                                                                    ""patient id""
                                                                FROM ""appointments""
                                                                WHERE ""recall appointment"" = 1
                                                                  AND ""date"" < '2060-01-01 12:00:00'
                                                                  AND ""date"" > '" + (SyncSettings.GarleVan.HistoricalMinimumRecordDate + "").Replace("'", "''") + @"'
                                                                GROUP BY ""patient id""
                                                            ) AS last_recall
                                                              ON last_recall.""patient id"" = Patient.""person id""
                                                            LEFT JOIN ""tx code defs"" AS codenames
                                                              ON Patient.""last recall tx code"" = codenames.""tx code id""
                                                        ) AS results
                                                        WHERE due_at IS NOT NULL
                                                          AND type IS NOT NULL";

            // The query result comes back as a string with a limit of 50000, and the next line
            // turns it into a DataTable.
            string q = DataConnection.ExecuteQuery(q_intro, 50000, "PracticeWorksRecallsPrep", "/api/practicemanagement/recalls Prep");
            DataTable d = DatabaseTools.ToDataTable(q);
            // Rows are kept only if their patient_reference_id matches a PatientId in
            // Patients.PatIdList. The (string) casts throw InvalidCastException if either value is
            // DBNull. Distinct on DataRow compares by reference, so it removes a row repeated by
            // duplicate ids in the list, not separate rows that hold equal values.
            d = CustomLINQtoDataSetMethods.ToDataTable((from t1 in Patients.PatIdList.AsEnumerable()
                 join t2 in d.AsEnumerable()
                 on
                 (string)t1["PatientId"] equals (string)t2["patient_reference_id"]
                 select t2).Distinct());

            Office CurrentOffice = Office.GetOffice(1);
            // The filtered table is passed as the data to upload, with a batch size of 500.
            q = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/recalls", 0, false, true, "", d, "PracticeWorksRecalls", CurrentOffice);
            // The check ignores case, so any response containing "error" returns false and no sync
            // time is stored. A response that is neither an error nor exactly "Success" or "No
            // Results" returns true without storing it.
            if (q.ToLower().Contains("error"))
                return false;
            else if (q == "Success" || q == "No Results")
                SyncSuccess.Sync("recalls", datetimesync);

            return true;
        }
    }
}
