/*
 * Sends past appointments to the historical_appointments endpoint. Each row carries fee, specialty
 * and household fields that the regular appointment sync does not send. GetAppointments loads
 * everything from HistoricalMinimumRecordDate. UpdateAppointments loads from Scheduling.LastUpdate
 * to thirty days ahead. Both keep only rows whose patient is in Patients.PatIdList and treat any
 * response containing "error" as failure. GetProcedures does no work beyond the stop check.
 */
using System;
using System.Data;
using Quartz;
using DrameTia.Settings;
using System.Linq;

namespace DrameTia.Database.PracticeWorks
{
    public class HistoricalData
    {
        /// <summary>
        /// Thirty days ahead of now, read anew on each use so the bound rolls forward.
        /// </summary>
        public static string thirtyDays => DateTime.Now.AddDays(30).ToString("yyyy-MM-dd");

        /// <summary>
        /// The query left joins "patient file" to add family_id, the "lives w/ patient id" of the
        /// appointment's patient, and takes total_fee from "Est Production". specialty is 'hygiene'
        /// for recall appointments and 'dentist' otherwise, and appointment_length is always the
        /// text '0'. An appointment whose patient has no file row keeps a null family_id.
        /// </summary>
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess)
            {
                return true;
            }


            // Query Database ########################################
            string queryResponse = DataConnection.ExecuteQuery(@"SELECT ""visit id""                                AS reference_id,
                ""patient id""                              AS patient_reference_id,
                family_id,
                ""dr id""                                   AS provider_reference_id,
                    Concat(Concat(CONCAT(CONCAT(CONCAT(CONCAT(EXTRACT(YEAR, ""date"" ),'-'),EXTRACT(MONTH, ""date"" )),'-'),EXTRACT(DAY, ""date"" )), ' '), ""start time"") AS start_at,
                ""resource id""                             AS location_reference_id,
                CONCAT(CONCAT(CONCAT(CONCAT(EXTRACT(YEAR, ""appt made on date"" ),'-'),EXTRACT(MONTH, ""appt made on date"" )),'-'),EXTRACT(DAY, ""appt made on date"" )) AS scheduled_at,
                    CASE
                WHEN(""confirmed date"" IS NOT NULL) THEN '1'
                ELSE '0'
                END                                       AS reference_status,
                ""Est Production"" AS total_fee,
                    CASE
                WHEN(""Recall Appointment"" = 1) THEN 'hygiene'
                ELSE 'dentist'
                END AS specialty,
                '0' AS appointment_length
            FROM   ""appointments"" as a

            LEFT JOIN (SELECT ""person id""           AS pat_id,
                    ""lives w/ patient id"" AS family_id
                    FROM   ""patient file"") AS Patient
                    ON a.""patient id"" = Patient.pat_id
            WHERE  Date >= '" + SqlText.Escape(SyncSettings.GarleVan.HistoricalMinimumRecordDate) + "'"
                , 50000, "HistoricalData", "/api/practicemanagement/historical_appointments", true, false, 0, "");

            var table1 = DatabaseTools.ToDataTable(queryResponse);
            // End Query Database ########################################

            table1 = CustomLINQtoDataSetMethods.ToDataTable((from DataRow t1 in Patients.PatIdList.AsEnumerable()
                                                    join DataRow t2 in table1.AsEnumerable()
                                                    on (string)t1["PatientId"] equals (string)t2["patient_reference_id"]
                                                             select t2).Distinct());


            Office Office = Office.GetOffice(1);
            // Logs the row count after filtering, which can be smaller than the number of rows the
            // query returned.
            Program.WriteLine("After: " + table1.Rows.Count);

            var response = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/historical_appointments",
                0, false, true, "", table1, "HistoricalData", Office);
            // Only an error marks failure; unlike the regular appointment sync, no sync time is
            // recorded on success.
            if (response.ToLower().Contains("error"))
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Runs the same query and filter as GetAppointments over the window from
        /// Scheduling.LastUpdate to thirtyDays. It does not check Config.stopProcess, so it runs
        /// even after a stop request.
        /// </summary>
        public static bool UpdateAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            // Query Database ########################################
            string queryResponse = DataConnection.ExecuteQuery(@"SELECT ""visit id""                                AS reference_id,
                    ""patient id""                              AS patient_reference_id,
                    family_id,
                    ""dr id""                                   AS provider_reference_id,
                        Concat(Concat(CONCAT(CONCAT(CONCAT(CONCAT(EXTRACT(YEAR, ""date"" ),'-'),EXTRACT(MONTH, ""date"" )),'-'),EXTRACT(DAY, ""date"" )), ' '), ""start time"") AS start_at,
                    ""resource id""                             AS location_reference_id,
                    CONCAT(CONCAT(CONCAT(CONCAT(EXTRACT(YEAR, ""appt made on date"" ),'-'),EXTRACT(MONTH, ""appt made on date"" )),'-'),EXTRACT(DAY, ""appt made on date"" )) AS scheduled_at,
                    CASE
                        WHEN(""confirmed date"" IS NOT NULL) THEN '1'
                        ELSE '0'
                    END                                       AS reference_status,
                    ""Est Production"" AS total_fee,
                        CASE
                    WHEN(""Recall Appointment"" = 1) THEN 'hygiene'
                    ELSE 'dentist'
                    END AS specialty,
                    '0' AS appointment_length
                FROM   ""appointments"" as a

               LEFT JOIN (SELECT ""person id""           AS pat_id,
                        ""lives w/ patient id"" AS family_id
                        FROM   ""patient file"") AS Patient
                        ON a.""patient id"" = Patient.pat_id
                WHERE  Date >= '" + SqlText.Escape(Scheduling.LastUpdate) + "' AND Date <='" + thirtyDays + "'"
                , 50000, "HistoricalData", "/api/practicemanagement/historical_appointments", true, false, 0, "");
            // End Query Database ########################################
            var table1 = DatabaseTools.ToDataTable(queryResponse);
            // Filters against the full Patients.PatIdList, not a short list, so incremental runs
            // keep every known patient's appointments in the window.
            table1 = CustomLINQtoDataSetMethods.ToDataTable((from DataRow t1 in Patients.PatIdList.AsEnumerable()
                                                    join DataRow t2 in table1.AsEnumerable()
                                                    on (string)t1["PatientId"] equals (string)t2["patient_reference_id"]
                                                             select t2).Distinct());
            Office Office = Office.GetOffice(1);


            var response = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/historical_appointments",
                0, false, true, "", table1, "HistoricalData", Office);
            if (response.ToLower().Contains("error"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true on both paths, whether or not a stop was requested.
        /// </summary>
        public static bool GetProcedures(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess)
            {
                return true;
            }
            return true;
        }


    }
}
