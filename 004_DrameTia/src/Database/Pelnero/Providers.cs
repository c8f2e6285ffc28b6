/*
 * Posts the Pelnero providers with inactive = 0, in pages, through PelneroDB.ExecuteAndPostQuery.
 * There is no change filter, so each run resends every active provider.
 */
namespace DrameTia.Database.Pelnero
{
    class Providers
    {
        /// <summary>Sends the active providers. Returns false on an error reply.</summary>
        public static bool GetProviders(bool initialSync = false, int CurrentClinic = 1)
        {
            // A stop request returns true, so RunTask does not count the skipped task as a
            // failure.
            if (Config.stopProcess) return true;
            string result = PelneroDB.ExecuteAndPostQuery(@"SELECT provid AS reference_id, Trim(lname) AS last_name, Trim(fname) AS first_name,
                        Trim(title) AS credentials, color
                   FROM admin.provider
                  WHERE inactive = 0",
                SyncSettings.GarleVan.PageSize, "Providers" + CurrentClinic, "/api/practicemanagement/providers", false, true, 0, "", CurrentClinic);
            return !result.ToLower().Contains("error");
        }
    }
}
