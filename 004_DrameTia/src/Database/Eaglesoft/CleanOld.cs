/*
 * Runs three id-only queries in a fixed order: appointments from the minimum record date, active
 * providers, then all chairs. Each is posted under its own job name and server path, and the
 * method stops with false at the first reply that contains "error" in any letter case.
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Eaglesoft
{
    class CleanOld
    {
        /// <summary>
        /// Sends the ids of the current appointments, providers and operatories, so the server can
        /// drop what the practice no longer has.
        /// </summary>
        public static bool CleanIt(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The appointment list is sent with a page size of 5000000, far above the PageSize the
            // provider and chair lists use.
            string result = DataConnection.ExecuteQuery($@"SELECT appointment_id AS reference_id FROM appointment
                  WHERE CAST(start_time AS TIMESTAMP) >= CAST('{SyncSettings.GarleVan.MinimumRecordDate}' AS TIMESTAMP)",
                5000000, "CleanAppointments", "/api/practicemanagement/sync/appointments");
            if (result.ToLower().Contains("error")) return false;
            // Only the appointment pass is recorded with SyncSuccess; the provider and chair
            // passes record nothing.
            SyncSuccess.Sync("clear_appointments", lastUpdate, 0, 0, CurrentClinic);
            if (Config.stopProcess) return true;
            result = DataConnection.ExecuteQuery("SELECT provider_id AS reference_id FROM provider WHERE status = 'A'",
                SyncSettings.GarleVan.PageSize, "CleanProviders", "/api/practicemanagement/sync/providers");
            if (result.ToLower().Contains("error")) return false;
            result = DataConnection.ExecuteQuery("SELECT location_id AS reference_id FROM chairs",
                SyncSettings.GarleVan.PageSize, "CleanLocations", "/api/practicemanagement/sync/locations");
            return !result.ToLower().Contains("error");
        }
    }
}
