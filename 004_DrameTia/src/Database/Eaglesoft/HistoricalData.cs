/*
 * Two passes share one cutoff, HistoricalMinimumRecordDate on the appointment start time.
 * GetAppointments sends appointments with their patient, family, length and fee total, and
 * GetProcedures sends the planned service lines of appointments in that range. Each returns false
 * once the reply contains "error", and returns true without querying when a stop is requested.
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Eaglesoft
{
    class HistoricalData
    {
        /// <summary>Sends the appointments of the last three years with their length and total fee.</summary>
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Length is the minutes between start and end. total_fee is NULL for an appointment
            // with no planned services, and the left join keeps appointments whose patient row is
            // missing, with a NULL family id. The doubled braces in the interpolated string reach
            // the database as {1,6}, so only patient ids of one to six digits pass.
            string result = DataConnection.ExecuteQuery($@"SELECT a.appointment_id AS reference_id,
                        a.patient_id AS patient_reference_id,
                        p.responsible_party AS family_reference_id,
                        a.classification AS reference_status,
                        Dateformat(a.start_time, 'yyyy-mm-dd hh:nn:ss') AS start_at,
                        DATEDIFF(minute, a.start_time, a.end_time) AS appointment_length,
                        (SELECT SUM(ps.fee) FROM planned_services AS ps WHERE ps.appt_id = a.appointment_id) AS total_fee
                   FROM appointment AS a
                   LEFT JOIN patient AS p ON p.patient_id = a.patient_id
                  WHERE CAST(a.start_time AS TIMESTAMP) >= CAST('{SyncSettings.GarleVan.HistoricalMinimumRecordDate}' AS TIMESTAMP)
                    AND a.patient_id REGEXP '^[0-9]{{1,6}}$'",
                SyncSettings.GarleVan.PageSize, "HistoricalAppointments", "/api/practicemanagement/historical_appointments");
            if (result.ToLower().Contains("error")) return false;
            SyncSuccess.Sync("historical_appointments", lastUpdate, 0, 0, CurrentClinic);
            return true;
        }

        /// <summary>Sends the procedures of those appointments.</summary>
        public static bool GetProcedures(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string result = DataConnection.ExecuteQuery($@"SELECT convert(varchar(12), ps.appt_id) + '.' + convert(varchar(12), ps.line_number) AS reference_id,
                        ps.appt_id AS appointment_reference_id,
                        a.patient_id AS patient_reference_id,
                        ps.fee AS procedure_fee,
                        s.ada_code AS code,
                        s.description
                   FROM planned_services AS ps
                   JOIN services AS s ON s.service_code = ps.service_code
                   JOIN appointment AS a ON a.appointment_id = ps.appt_id
                  WHERE CAST(a.start_time AS TIMESTAMP) >= CAST('{SyncSettings.GarleVan.HistoricalMinimumRecordDate}' AS TIMESTAMP)",
                SyncSettings.GarleVan.PageSize, "HistoricalProcedures", "/api/practicemanagement/historical_procedures");
            return !result.ToLower().Contains("error");
        }
    }
}
