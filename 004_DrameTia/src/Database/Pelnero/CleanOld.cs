/*
 * Posts the ids of every appointment the appointment sync would select on a full run: the same
 * status, patient and date filters but no change filter, in pages of 5000000. It records the
 * clear_appointments time only when the reply holds no "error".
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Pelnero
{
    class CleanOld
    {
        /// <summary>Sends the ids of the current appointments, so the server can drop the others.</summary>
        public static bool CleanIt(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string result = PelneroDB.ExecuteAndPostQuery(@"SELECT Cast(apptid AS BIGINT) AS reference_id FROM admin.appt
                  WHERE status != 100 AND patid != 0 AND apptdate >= ?",
                5000000, "CleanAppointments" + CurrentClinic, "/api/practicemanagement/sync/appointments", false, true, 0, "", CurrentClinic, DateTime.Parse(SyncSettings.GarleVan.MinimumRecordDate, System.Globalization.CultureInfo.InvariantCulture));
            if (result.ToLower().Contains("error")) return false;
            SyncSuccess.Sync("clear_appointments", lastUpdate, 0, 0, CurrentClinic);
            return true;
        }
    }
}
