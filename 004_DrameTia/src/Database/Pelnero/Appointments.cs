/*
 * Posts the Pelnero appointments dated on or after MinimumRecordDate, and on an incremental run
 * only those whose automodifiedtimestamp is later than LastUpdate. It records the sync time only
 * after a reply without "error".
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Pelnero
{
    class Appointments
    {
        /// <summary>
        /// Sends the appointments from the minimum record date, or changed since the last update,
        /// with the states HistoricalData gives them. Returns false on an error reply.
        /// </summary>
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The incremental filter is used only when this is not a full sync and a LastUpdate is
            // stored. The same flag picks both the SQL clause and the parameter array, so the two
            // stay in step: the date goes first and LastUpdate second, matching the order of the ?
            // marks.
            bool since = !initialSync && !string.IsNullOrEmpty(Scheduling.LastUpdate);
            // Status and apptflag are mapped to reference_state by the first matching branch, and
            // a row that no branch matches gets NULL. start_at pads only the minutes: hour 9 and
            // minute 5 give the date followed by 9:05:00, with spaces from To_char stripped.
            string result = PelneroDB.ExecuteAndPostQuery(@"SELECT Cast(apptid AS BIGINT) AS reference_id,
                        patid AS patient_reference_id,
                        CASE
                            WHEN status = 100 THEN 239
                            WHEN status = 101 THEN 237
                            WHEN apptflag = 0 AND ( status < 11 AND status !=- 106 ) THEN 253
                            WHEN apptflag = 1 AND ( status < 11 AND status !=- 106 ) THEN 255
                            WHEN apptflag = 2 AND ( status < 11 AND status !=- 106 ) THEN 238
                            WHEN ( status = -106 OR status = 150 ) THEN 236
                        END AS reference_state,
                        provid AS provider_reference_id,
                        opid AS location_reference_id,
                        Cast(apptflag AS BIGINT) AS reference_status,
                        apptlen AS appointment_length,
                        To_char(apptdate, 'YYYY-MM-DD') + ' ' + Replace(To_char(timehr) + ':' + Lpad(Replace(To_char(timemin), ' ', ''), 2, '0') + ':00', ' ', '') AS start_at
                   FROM admin.appt
                  WHERE status != 100 AND patid != 0 AND apptdate >= ?" + (since ? " AND automodifiedtimestamp > ?" : ""),
                SyncSettings.GarleVan.PageSize, "Appointments" + CurrentClinic, "/api/pelnero/appointments", false, true, 0, "", CurrentClinic,
                since ? new object[] { DateTime.Parse(SyncSettings.GarleVan.MinimumRecordDate, System.Globalization.CultureInfo.InvariantCulture), DateTime.Parse(Scheduling.LastUpdate, System.Globalization.CultureInfo.InvariantCulture) } : new object[] { DateTime.Parse(SyncSettings.GarleVan.MinimumRecordDate, System.Globalization.CultureInfo.InvariantCulture) });
            if (result.ToLower().Contains("error")) return false;
            SyncSuccess.Sync("appointments", lastUpdate, 0, 0, CurrentClinic);
            return true;
        }
    }
}
