/*
 * Posts every operatory from admin.operatory with its trimmed name as title; a stop request
 * returns true without querying, and a reply containing "error" returns false.
 */
namespace DrameTia.Database.Pelnero
{
    class Locations
    {
        /// <summary>Sends the operatories appointments are booked in.</summary>
        public static bool GetLocations(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string result = PelneroDB.ExecuteAndPostQuery(@"SELECT opid AS reference_id, Trim(opname) AS title FROM admin.operatory",
                SyncSettings.GarleVan.PageSize, "Locations" + CurrentClinic, "/api/practicemanagement/locations", false, true, 0, "", CurrentClinic);
            return !result.ToLower().Contains("error");
        }
    }
}
