/*
 * Posts the APPTSTATUS rows of admin.def (id, trimmed code and trimmed name, plus an empty
 * practice_id column) to the appointment status path. A stop request returns true, and a reply
 * containing "error" returns false.
 */
namespace DrameTia.Database.Pelnero
{
    class Definitions
    {
        /// <summary>Sends the appointment status definitions, as the G4 kind does.</summary>
        public static bool GetDefinitions(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string result = PelneroDB.ExecuteAndPostQuery(@"SELECT defid AS reference_id, '' AS practice_id, Trim(defcode) AS code, Trim(defname) AS name
                   FROM admin.def
                  WHERE deftype = 'APPTSTATUS'",
                SyncSettings.GarleVan.PageSize, "Definitions" + CurrentClinic, "/api/practicemanagement/appointment_statuses", false, true, 0, "", CurrentClinic);
            return !result.ToLower().Contains("error");
        }
    }
}
