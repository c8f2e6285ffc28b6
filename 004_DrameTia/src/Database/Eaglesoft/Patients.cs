/*
 * Pulls patient records from the practice database and hands them on for sending to the
 * practice-management patients endpoint, in either a full pass or an update pass. The full pass
 * first builds a list of ids from appointments since the historical minimum date, then reads every
 * patient and keeps those whose own id or responsible party is on that list. The filtered table
 * goes to DatabaseTools.GenericReader, and the kept ids are stored in a static table for later
 * appointment work. The update pass narrows the query in SQL to families with appointments made
 * since Scheduling.LastUpdate. On an error it posts a message to the sync server.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json;

namespace DrameTia.Database.Eaglesoft
{
    /// <summary>
    /// Holds its results in static tables, so each call to GetPatients replaces what earlier calls
    /// left for other code to read.
    /// </summary>
    public class Patients
    {

        /// <summary>
        /// Ids from the first query of GetPatients. Because the query joins its two halves with
        /// UNION ALL, the same id can appear more than once here.
        /// </summary>
        public static DataTable PatientList = new DataTable();
        /// <summary>
        /// Single-column table of the reference_id values kept by GetPatients. It is set only after
        /// a successful send, so a failed or stopped run leaves the previous list in place.
        /// </summary>
        public static DataTable PatientsIdList = new DataTable();

        /// <summary>
        /// Runs four steps in order: read ids, read all patients, filter them, then send. It
        /// returns false only when the send result contains "error"; a stop request returns true
        /// before the patient read.
        /// </summary>
        public static bool GetPatients(bool initialSync = false, int CurrentClinic = 1)
        {
            #region create sync for ani
            // Taken before any query runs, so the recorded sync time marks the start of this pass
            // rather than its end.
            var LastSyncDate = (DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // The statistics object created here is passed to the later Start calls and to
            // SyncSuccess, so every phase is timed against the same record.
            DataProcessingStatistics stat = Statistics.Start(null, "database", "patients");
            #endregion

            #region get patient list

            // Collects two kinds of id from appointments starting on or after the minimum date:
            // the responsible party of each such patient, and the patient id itself. The REGEXP
            // admits only ids of one to six digits, so "123456" passes and "1234567" does not.
            string PatientListRaw = DataConnection.ExecuteQuery(@"SELECT DISTINCT responsible_party as reference_id
                            from patient as p
                            RIGHT JOIN(SELECT a.patient_id   AS pid
                                FROM   appointment AS a
                                WHERE CAST(a.start_time AS TIMESTAMP) >=  cast('" + SyncSettings.GarleVan.HistoricalMinimumRecordDate + @"' AS TIMESTAMP)
                                    AND patient_id REGEXP '^[0-9]{1,6}$'
                            AND a.patient_id >=1) AS a
                                 ON a.pid = p.patient_id
                            UNION ALL
                            SELECT DISTINCT patient_id   AS reference_id
                                FROM   appointment AS a
                                WHERE CAST(a.start_time AS TIMESTAMP) >=  cast('" + SyncSettings.GarleVan.HistoricalMinimumRecordDate + @"' AS TIMESTAMP)
                                    AND patient_id REGEXP '^[0-9]{1,6}$'
                            AND a.patient_id >=1", 100000, "PatientIdList", "/api/practicemanagement/patientlist prepare", true, false);

            #endregion
            Statistics.Start(stat, "processing", "");
            PatientList = DatabaseTools.ToDataTable(PatientListRaw);

            // Returning true here skips the patient read and send, and it also leaves
            // PatientsIdList unchanged.
            if (Config.stopProcess == true)
            {
                return true;
            }
            Statistics.Start(stat, "database", "");
            // Maps raw columns to sync fields. For example, status 'A' becomes 0 and any other
            // status 2. Patient 42 with responsible party 40 gets parent_id 40, while patient 40
            // gets null. The show rate for 2 failed out of 10 appointments is 1 - 2/10 = 0.8, and
            // with no failures it is the literal '1'. The preferred_name column is included only
            // when preferred names are not ignored.
            var PatientRaw = DataConnection.ExecuteQuery(@"SELECT DISTINCT p.patient_id                                           AS reference_id,
                            responsible_party,
                            CASE WHEN (p.patient_id != responsible_party)
                               THEN
                               responsible_party
                               ELSE null END                                        AS parent_id,
                               responsible_party                                    AS family_id,
                               last_name                                            AS last_name,
                               first_name                                           AS first_name,
                               " + (!Config.IgnorePreferredNames ? "preferred_name                                      AS preferred_name," : "") + @"
                                CASE WHEN (status ='A') THEN 0 ELSE 2 END           AS reference_status,
                                CASE WHEN (sex ='M') THEN 0 ELSE 1 END              AS gender,
                               DATEFORMAT(birth_date, 'yyyy-mm-dd')                 AS birthday,
                               address_1                                            AS address,
                               address_2                                            AS address2,
                               city                                                 AS city,
                               state                                                AS state,
                               zipcode                                              AS zip,
                               home_phone                                           AS home_phone,
                               work_phone                                           AS work_phone,
                               cell_phone                                           AS wireless_phone,
                               responsible_party                                    AS guarantor,
                               email_address                                        AS email,
                               DATEFORMAT(first_visit_date, 'yyyy-mm-dd')           AS first_visit,
                               CASE WHEN pre_med ='Y' THEN 1 ELSE NULL END          AS medication_alert,
                               failed_appointments                                  AS appointment_missed,
                               appttotal                                            AS appointment_total,
                               CASE
                                 WHEN (failed_appointments>0)
                                    THEN ( 1-( failed_appointments +0.0) /( appttotal +0.0) )
                                 ELSE '1'
                               END                                                  AS appointment_show_rate
                       FROM   patient AS p
                       LEFT JOIN (SELECT patient_id, Count(patient_id) AS appttotal
                                  FROM   appointment AS a2
                                    WHERE patient_id REGEXP '^[0-9]{1,6}$'
                                    GROUP  BY patient_id) AS a_total
                              ON a_total.patient_id = p.patient_id
                      WHERE p.patient_id REGEXP '^[0-9]{1,6}$'", 50000, "patients", "/api/practicemanagement/patients", true, false);
            Statistics.Start(stat, "processing", "");
            DataTable PatientTable = DatabaseTools.ToDataTable(PatientRaw);

            // This is a cross product of patients and list ids. A patient row is kept when its
            // responsible party or its own id is on the list, so everyone in a family with a
            // recent appointment is included. A row that matches several list entries comes out
            // several times, and Distinct reduces these to the one row object.
            DataTable parsed = (from t1 in PatientTable.AsEnumerable()
                                from t2 in PatientList.AsEnumerable()
                                where (string)t1["responsible_party"] == (string)t2["reference_id"] || (string)t1["reference_id"] == (string)t2["reference_id"]
                                select t1).Distinct().ToDataTable();
            Statistics.Start(stat, "sending", "");
            // The filtered table is passed in directly rather than through a query. The batch size
            // is 500.
            var status_patients = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/patients", 0, false, true, "", parsed, "PatientsLimited");
            // The match ignores case, so "Error" or "ERROR" anywhere in the result counts as a
            // failure. A failure also means SyncSuccess is never called.
            if (status_patients.ToLower().Contains("error"))
            {
                return false;
            }

            // Called only after a successful send, using the start time captured above.
            Jobs.SyncSuccess.Sync("patients", LastSyncDate, 0, 0, 1, stat);

            // Save list of Patients id to build appointments
            PatientsIdList = (from t1 in PatientTable.AsEnumerable()
                              from t2 in PatientList.AsEnumerable()
                              where (string)t1["responsible_party"] == (string)t2["reference_id"] || (string)t1["reference_id"] == (string)t2["reference_id"]
                              select new { reference_id = t1["reference_id"] }).Distinct().ToDataTable();
            return true;
        }
        /// <summary>
        /// Does the filtering inside the query rather than in memory, and stores no id list. It
        /// returns false only when the query result contains "error".
        /// </summary>
        public static bool UpdatePatients(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess == true)
            {
                return true;
            }
            #region create sync for ani
            // Captured before the query, so records changed while it runs fall after the recorded
            // time.
            var LastSyncDate = (DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            #endregion
            #region query
            // Patient fields are mapped as in the full pass. The RIGHT JOIN on limiter keeps only
            // patients whose responsible party is also the responsible party of someone with an
            // appointment dated on or after Scheduling.LastUpdate. Each such appointment adds a
            // limiter row, so one family can match more than once.
            string PatientListRaw = DataConnection.ExecuteQuery(@"SELECT p.patient_id                                           AS reference_id,
                        CASE WHEN (p.patient_id != responsible_party)
                           THEN
                           responsible_party
                           ELSE null END                                        AS parent_id,
                           responsible_party                                    AS family_id,
                           last_name                                            AS last_name,
                           first_name                                           AS first_name,
                           " + (!Config.IgnorePreferredNames ? "preferred_name AS preferred_name," : "") + @"
                            CASE WHEN (status ='A') THEN 0 ELSE 2 END           AS reference_status,
                            CASE WHEN (sex ='M') THEN 0 ELSE 1 END              AS gender,
                           DATEFORMAT(birth_date, 'yyyy-mm-dd')                 AS birthday,
                           address_1                                            AS address,
                           address_2                                            AS address2,
                           city                                                 AS city,
                           state                                                AS state,
                           zipcode                                              AS zip,
                           home_phone                                           AS home_phone,
                           work_phone                                           AS work_phone,
                           cell_phone                                           AS wireless_phone,
                           responsible_party                                    AS guarantor,
                           email_address                                        AS email,
                           DATEFORMAT(first_visit_date, 'yyyy-mm-dd')           AS first_visit,
                           CASE WHEN pre_med ='Y' THEN 1 ELSE NULL END          AS medication_alert,
                           failed_appointments                                  AS appointment_missed,
                           appttotal                                            AS appointment_total,
                           CASE
                             WHEN (failed_appointments>0)
                                THEN ( 1-( failed_appointments +0.0) /( appttotal +0.0) )
                             ELSE '1'
                           END                                              AS appointment_show_rate
                    FROM   patient AS p

                           LEFT JOIN (SELECT patient_id, Count(patient_id) AS appttotal
                                      FROM   appointment AS a2
                                      GROUP  BY patient_id) AS a_total
                                  ON a_total.patient_id = p.patient_id
                           RIGHT JOIN(SELECT responsible_party as limiter
                            from patient as p
                            RIGHT JOIN(SELECT a.patient_id   AS pid
                                FROM   appointment AS a
                                WHERE CAST(a.date_appointed AS TIMESTAMP) >=  cast('" + Scheduling.LastUpdate + @"' AS TIMESTAMP)
                                    AND patient_id REGEXP '^[0-9]{1,6}$'
                            AND a.patient_id >=1) AS a
                        on a.pid = p.patient_id) as limiting on limiting.limiter = p.responsible_party
                      WHERE p.patient_id REGEXP '^[0-9]{1,6}$'", SyncSettings.GarleVan.PageSize, "Patients", "/api/practicemanagement/patients", false, true);

            #endregion
            // The check ignores case, as in the full pass, and the whole returned text becomes
            // part of the message.
            if (PatientListRaw.ToLower().Contains("error"))
            {
                // JsonConvert.ToString quotes and escapes the text, so quotes or line breaks in
                // the error cannot break the JSON. Only the first configured office identifies the
                // sender.
                string messageForAni = "{\"data\": [{\"Message\":" + JsonConvert.ToString("UpdatePatients Error: " + PatientListRaw) + ",\"Office RD ID\": \"" + Config.Offices[0].RdOfficeId + "\"}]}";
                // The message goes to the assigned sync server using the first office's bearer
                // token. The method then returns false, whatever the post returns.
                PridaNor.Http.Post.PostMessage(SyncSettings.GarleVan.AssignedSyncServer + "/api/connector/officeinfo", messageForAni, Config.Offices[0].BearerToken, "PridaNor.log");
                return false;
            }
            Jobs.SyncSuccess.Sync("patients", LastSyncDate, 0, 0, 1);
            return true;
        }

    }

}
