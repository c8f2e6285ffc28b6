/*
 * Pulls appointment rows from the PracticeWorks "appointments" table, keeps only those whose
 * patient appears in a patient list, and hands them to DatabaseTools.GenericReader for the
 * appointments endpoint. GetAppointments does the full load from
 * SyncSettings.GarleVan.MinimumRecordDate onward. It also rebuilds the shared ShortList from the
 * reference ids it sent. UpdateAppointments queries only from Scheduling.LastUpdate up to
 * thirtyDays and judges the result by the query response alone. Both methods return true at once
 * when Config.stopProcess is set, false when the response contains "error", and record a sync time
 * through SyncSuccess.Sync on "Success" or "No Results".
 */
using System;
using System.Data;
using System.Linq;
using Quartz;
using DrameTia.Jobs;
using DrameTia.JSONDataOutput;
using DrameTia.Settings;

namespace DrameTia.Database.PracticeWorks
{
    class Appointments
    {
        /// <summary>
        /// Full appointment load. The SQL maps status 0, 1 and 5 to 235, 3 to 236 and anything else
        /// to 0. reference_status is '1' when a confirmed date exists. start_at and end_at are
        /// built from the date, zero-padded, plus the time cast to text, so month 3 becomes "03".
        /// scheduled_at holds only the date part. The final argument, "practiceworksAppointments",
        /// is the flag SpecialDataHandling.ManipulateData checks before reformatting these three
        /// date columns.
        /// </summary>
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            Office Office = Office.GetOffice(1);
            // Taken before the query runs, so the time recorded on success is when this run began,
            // not when it ended.
            String lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (Config.stopProcess)
            {
                return true;
            }


            // Query Database ########################################
            string queryResponse = DataConnection.ExecuteQuery(@"SELECT
                            ""visit id""      AS reference_id,
                            ""patient id""    AS patient_reference_id,

                            CASE
                              WHEN (status = 0) THEN 235
                              WHEN (status = 1) THEN 235
                              WHEN (status = 5) THEN 235
                              WHEN (status = 3) THEN 236
                              ELSE 0
                            END               AS reference_state,

                            /* end_at: YYYY-MM-DD HH:MM:SS (time cast to string) */
                            CONCAT(
                              CONCAT(
                                CONCAT(
                                  CAST(DATEPART(year, ""date"") AS VARCHAR(4)),
                                  '-'
                                ),
                                RIGHT(CONCAT('0', CAST(DATEPART(month, ""date"") AS VARCHAR(2))), 2)
                              ),
                              CONCAT(
                                CONCAT('-', RIGHT(CONCAT('0', CAST(DATEPART(day, ""date"") AS VARCHAR(2))), 2)),
                                CONCAT(' ', CAST(""end time"" AS VARCHAR(8)))
                              )
                            ) AS end_at,

                            CASE WHEN (""confirmed date"" IS NOT NULL) THEN '1' ELSE '0' END AS reference_status,

                            ""dr id""         AS provider_reference_id,

                            /* start_at: YYYY-MM-DD HH:MM:SS (time cast to string) */
                            CONCAT(
                              CONCAT(
                                CONCAT(
                                  CAST(DATEPART(year, ""date"") AS VARCHAR(4)),
                                  '-'
                                ),
                                RIGHT(CONCAT('0', CAST(DATEPART(month, ""date"") AS VARCHAR(2))), 2)
                              ),
                              CONCAT(
                                CONCAT('-', RIGHT(CONCAT('0', CAST(DATEPART(day, ""date"") AS VARCHAR(2))), 2)),
                                CONCAT(' ', CAST(""start time"" AS VARCHAR(8)))
                              )
                            ) AS start_at,

                            ""resource id""   AS location_reference_id,

                            /* scheduled_at: YYYY-MM-DD */
                            CONCAT(
                              CONCAT(
                                CAST(DATEPART(year, ""appt made on date"") AS VARCHAR(4)),
                                '-'
                              ),
                              CONCAT(
                                RIGHT(CONCAT('0', CAST(DATEPART(month, ""appt made on date"") AS VARCHAR(2))), 2),
                                CONCAT('-', RIGHT(CONCAT('0', CAST(DATEPART(day, ""appt made on date"") AS VARCHAR(2))), 2))
                              )
                            ) AS scheduled_at,

                            CASE WHEN (""ASAP appointment"" = 1) THEN '1' ELSE '0' END AS asap_flag,
                            CASE WHEN (""Recall Appointment"" = 1) THEN '1' ELSE '0' END AS is_hygiene

                        FROM ""appointments""
                        WHERE ""date"" >= '" +
                                                           SqlText.Escape(SyncSettings.GarleVan.MinimumRecordDate) + @"'",
                50000, "Appointments", "/api/practicemanagement/appointments", true, false, 0, "practiceworksAppointments");

            // End Query Database ########################################


            //Combine Data #################################################
            var table1 = DatabaseTools.ToDataTable(queryResponse);
            // On the initial sync, rows are matched against Patients.PatIdList; otherwise they are
            // matched against Patients.ShortList. An appointment whose patient is in neither list
            // is dropped.
            if (initialSync)
            {
                // A join yields the same appointment row once for each patient-list row that
                // matches it. Distinct compares DataRow references, so those repeats collapse to
                // one.
                table1 = (from DataRow t1 in table1.AsEnumerable()
                          join DataRow t2 in Patients.PatIdList.AsEnumerable()
                              on (string)t1["patient_reference_id"] equals (string)t2["PatientId"]
                          select t1).Distinct()
                    .ToDataTable();
            }
            else
            {
                // The same filter as the initial-sync branch, in method syntax, against the
                // smaller Patients.ShortList.
                table1 = table1.AsEnumerable()
                    .Join(Patients.ShortList.AsEnumerable(), t1 => (string)t1["patient_reference_id"], t2 => (string)t2["PatientId"], (t1, t2) => t1)
                    .Distinct()
                    .ToDataTable();
            }

            // Rebuilt on every full load from the filtered rows only. The anonymous type compares
            // by value, so two rows with the same reference_id produce one entry.
            ShortList = table1.AsEnumerable().Select(t1 => new { reference_id = t1["reference_id"] }).Distinct().ToDataTable();
            // End Combine Data ###########################################

            var response = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/appointments",
                0, false, true, "", table1, "Appointments", Office);
            // The test ignores case, so any response containing "Error" or "error" stops the
            // method before a sync time is recorded.
            if (response.ToLower().Contains("error"))
            {
                return false;
            }

            // A response that is neither an error nor one of these two strings still returns true
            // but records no sync time.
            if (response == "Success" || response == "No Results")
            {
                SyncSuccess.Sync("appointments", lastUpdate, 0, 0, 1);
            }

          

            return true;
        }

        /// <summary>
        /// Incremental load over the window from Scheduling.LastUpdate to thirty days ahead. Unlike
        /// GetAppointments, it builds no table and applies no patient filter. It passes the page
        /// size from settings and decides success from the query response string itself.
        /// </summary>
        public static bool UpdateAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            String lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            if (Config.stopProcess)
            {
                return true;
            }


            // Query Database ########################################
            string queryResponse = DataConnection.ExecuteQuery(@"SELECT ""visit id""                                AS reference_id,
                    ""patient id""                              AS patient_reference_id,
                    CASE WHEN (status = 0) THEN 235
                         WHEN (status = 1) THEN 235
                         WHEN (status = 5) THEN 235
                         WHEN (status = 3) THEN 236
                         ELSE 0
                        END                                    AS reference_state,
                        Concat(Concat(CONCAT(CONCAT(CONCAT(CONCAT(EXTRACT(YEAR, ""date"" ),'-'),EXTRACT(MONTH, ""date"" )),'-'),EXTRACT(DAY, ""date"" )), ' '), ""end time"")   AS end_at,
                        CASE
                    WHEN(""confirmed date"" IS NOT NULL) THEN '1'
                    ELSE '0'
                    END                                       AS reference_status,
                    ""dr id""                                   AS provider_reference_id,
                        Concat(Concat(CONCAT(CONCAT(CONCAT(CONCAT(EXTRACT(YEAR, ""date"" ),'-'),EXTRACT(MONTH, ""date"" )),'-'),EXTRACT(DAY, ""date"" )), ' '), ""start time"") AS start_at,
                    ""resource id""                             AS location_reference_id,
                    CONCAT(CONCAT(CONCAT(CONCAT(EXTRACT(YEAR, ""appt made on date"" ),'-'),EXTRACT(MONTH, ""appt made on date"" )),'-'),EXTRACT(DAY, ""appt made on date"" )) AS scheduled_at,
                        CASE
                    WHEN (""ASAP appointment"" = 1) THEN '1'
                    ELSE '0'
                    END AS asap_flag,
                        CASE
                    WHEN(""Recall Appointment"" = 1) THEN '1'
                    ELSE '0'
                    END AS is_hygiene
                FROM   ""appointments""
                        WHERE  Date >='" + SqlText.Escape(Scheduling.LastUpdate) + "' AND Date <='" + thirtyDays + "'"
                ,

                SyncSettings.GarleVan.PageSize, "Appointments", "/api/practicemanagement/appointments", false, true, 0, "practiceworksAppointments");

            // End Query Database ########################################


            if (queryResponse.ToLower().Contains("error"))
            {
                return false;
            }

            // "Success" and "No Results" both count as a finished sync, so a window with no
            // appointments still moves the recorded time forward.
            if (queryResponse == "Success" || queryResponse == "No Results")
            {
                SyncSuccess.Sync("appointments", lastUpdate, 0, 0, 1);
            }
            return true;
        }

        /// <summary>
        /// Holds the reference ids of the appointments sent by the last GetAppointments call. It
        /// starts as an empty table with no columns until that call replaces it.
        /// </summary>
        public static DataTable ShortList = new DataTable();
        /// <summary>
        /// Thirty days ahead of now, read anew on each use so the bound rolls forward.
        /// </summary>
        public static string thirtyDays => DateTime.Now.AddDays(30).ToString("yyyy-MM-dd");
    }
}
