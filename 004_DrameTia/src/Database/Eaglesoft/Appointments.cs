using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Eaglesoft
{
    class Appointments
    {
        /// <summary>
        /// Sends the appointments from the minimum record date (a full sync) or changed since the
        /// last update, as the other practice kinds send them. Returns false on an error reply.
        /// </summary>
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string since = (initialSync || string.IsNullOrEmpty(Scheduling.LastUpdate) ? SyncSettings.GarleVan.MinimumRecordDate : Scheduling.LastUpdate).Replace("'", "''");
            string result = DataConnection.ExecuteQuery($@"SELECT a.appointment_id AS reference_id,
                        a.patient_id AS patient_reference_id,
                        a.classification AS reference_state,
                        Dateformat(a.end_time, 'yyyy-mm-dd hh:nn:ss') AS end_at,
                        a.confirmation_status AS reference_status,
                        Dateformat(a.start_time, 'yyyy-mm-dd hh:nn:ss') AS start_at,
                        a.location_id AS location_reference_id,
                        Dateformat(a.date_appointed, 'yyyy-mm-dd hh:nn:ss') AS scheduled_at,
                        a.appointment_type_id AS appointment_type
                   FROM appointment AS a
                  WHERE (CAST(a.start_time AS TIMESTAMP) >= CAST('{since}' AS TIMESTAMP)
                         OR CAST(a.date_appointed AS TIMESTAMP) >= CAST('{since}' AS TIMESTAMP))
                    AND a.patient_id REGEXP '^[0-9]{{1,6}}$'",
                SyncSettings.GarleVan.PageSize, "Appointments", "/api/practicemanagement/appointments");
            if (result.ToLower().Contains("error")) return false;
            SyncSuccess.Sync("appointments", lastUpdate, 0, 0, CurrentClinic);
            return true;
        }
    }
}
