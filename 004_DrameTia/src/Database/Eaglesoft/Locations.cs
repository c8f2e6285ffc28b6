/*
 * Posts every operatory from the chairs table with its trimmed description as title; a stop
 * request returns true without querying, and a reply containing "error" returns false.
 */
namespace DrameTia.Database.Eaglesoft
{
    class Locations
    {
        /// <summary>Sends the operatories (chairs) appointments are booked in.</summary>
        public static bool GetLocations(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string result = DataConnection.ExecuteQuery("SELECT location_id AS reference_id, trim(description) AS title FROM chairs",
                SyncSettings.GarleVan.PageSize, "Locations", "/api/practicemanagement/locations");
            return !result.ToLower().Contains("error");
        }
    }
}
