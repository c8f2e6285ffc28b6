/*
 * Sends patient recalls to the recalls endpoint. A subquery builds one row per patient and
 * appointment-type description, holding the highest appointment id and latest start time among
 * appointments whose type has update_next_appt or is_performed_by set. Patient recalls are
 * right-joined onto that subquery. Only patients with receive_recalls 'Y', with ids of one to six
 * digits, and with recalls due after a cutoff are kept. GetRecall uses HistoricalMinimumRecordDate
 * for both cutoffs, while UpdateRecall uses Scheduling.LastUpdate for appointments and
 * MinimumRecordDate for due dates.
 */
using System;
using System.Linq;
using DrameTia.Jobs;

namespace DrameTia.Database.Eaglesoft
{
	
	class Recall
	{
		public static bool GetRecall(bool initialSync = false, int CurrentClinic = 1)
		{
			if (Config.stopProcess)
			{
				return true;
			}


			var lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


			// reference_id joins the patient id and the maximum appointment id, so patient 1520
			// with appointment 98 gives "1520.98". An interval of 6 gives recall_interval "6
			// MONTH". Rows are grouped by patient and type description, so a patient with two
			// qualifying types yields two rows. Because the WHERE tests a.patient_id, right-side
			// rows with no recall are dropped. {{1,6}} is the C# escape for {1,6}.
			var result = DataConnection.ExecuteQuery(
                $@"SELECT DISTINCT
                           (convert(varchar(10), a.patient_id)+ '.' + convert(varchar(10), appointment_id))     AS reference_id,
                           a.patient_id                                 AS patient_reference_id,
                           Dateformat(next_recall_date, 'yyyy-mm-dd')   AS due_at,
                           Dateformat(last_date, 'yyyy-mm-dd')          AS previous_at,
                           ( convert(varchar(5), interval)  + ' MONTH')                                     AS recall_interval,
                           Dateformat(scheduled_at, 'yyyy-mm-dd')       AS scheduled_at,
                           sa.description                               AS type
                    FROM   patient_recalls AS a
                          RIGHT JOIN (SELECT DISTINCT patient_id,Max(appointment_id) as appointment_id,
                                             Max(start_time) AS scheduled_at,
                                             t.description
                                      FROM   appointment AS a
                                             LEFT JOIN appt_types AS t
                                                    ON a.appointment_type_id = t.type_id
                                      WHERE  (t.update_next_appt = 1 OR t.is_performed_by = 1)
                                      AND date_appointed >= cast('{SyncSettings.GarleVan.HistoricalMinimumRecordDate}' AS TIMESTAMP)
                                      GROUP  BY patient_id,
                                                t.description) AS sa
                                  ON sa.patient_id = a.patient_id
                    WHERE  Dateformat(next_recall_date, 'yyyy-mm-dd') > Dateformat('{SyncSettings.GarleVan.HistoricalMinimumRecordDate}', 'yyyy-mm-dd') AND a.patient_id IN (SELECT patient_id from patient where receive_recalls='Y')

                      AND sa.patient_id REGEXP '^[0-9]{{1,6}}$'
                      AND a.patient_id REGEXP '^[0-9]{{1,6}}$'",
                SyncSettings.GarleVan.PageSize, "Recalls", "/api/practicemanagement/recalls");



			// Only a result containing "error" blocks the "recalls" stamp; "No Results" is stamped
			// too.
			if (result.ToLower().Contains("error"))
			{
				return false;
			}
			DrameTia.Jobs.SyncSuccess.Sync("recalls", lastUpdate);
			return true;
		}

        /// <summary>
        /// Same columns and joins as GetRecall; only the two date cutoffs differ.
        /// </summary>
        public static bool UpdateRecall(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess)
            {
                return true;
            }


            var lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


            // Appointments are limited to those with date_appointed on or after
            // Scheduling.LastUpdate. Due dates are compared as yyyy-mm-dd strings, which sort in
            // the same order as the dates.
            var result = DataConnection.ExecuteQuery(
                $@"SELECT DISTINCT
                           (convert(varchar(10), a.patient_id)+ '.' + convert(varchar(10), appointment_id))    AS reference_id,
                           a.patient_id                                 AS patient_reference_id,
                           Dateformat(next_recall_date, 'yyyy-mm-dd')   AS due_at,
                           Dateformat(last_date, 'yyyy-mm-dd')          AS previous_at,
                           (convert(varchar(5), interval)  + ' MONTH')                                     AS recall_interval,
                           Dateformat(scheduled_at, 'yyyy-mm-dd')       AS scheduled_at,
                           sa.description                               AS type
                    FROM   patient_recalls AS a
                           RIGHT JOIN (SELECT DISTINCT patient_id, Max(appointment_id) as appointment_id,
                                             Max(start_time) AS scheduled_at,
                                             t.description
                                      FROM   appointment AS a
                                             LEFT JOIN appt_types AS t
                                                    ON a.appointment_type_id = t.type_id
                                      WHERE  (t.update_next_appt = 1 OR t.is_performed_by = 1)
                                      AND date_appointed >= cast('{Scheduling.LastUpdate}' AS TIMESTAMP)
                                      GROUP  BY patient_id,
                                                t.description) AS sa
                                  ON sa.patient_id = a.patient_id
                    WHERE  Dateformat(next_recall_date, 'yyyy-mm-dd') > Dateformat('{SyncSettings.GarleVan.MinimumRecordDate}', 'yyyy-mm-dd') AND a.patient_id IN (SELECT patient_id from patient where receive_recalls='Y')
                      AND sa.patient_id REGEXP '^[0-9]{{1,6}}$'
                      AND a.patient_id REGEXP '^[0-9]{{1,6}}$'",
                SyncSettings.GarleVan.PageSize, "Recalls", "/api/practicemanagement/recalls");



            if (result.ToLower().Contains("error"))
            {
                return false;
            }
            DrameTia.Jobs.SyncSuccess.Sync("recalls", lastUpdate);
            return true;
        }
	}
}
