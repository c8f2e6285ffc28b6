/*
 * Posts the whole Pelnero procedure-code table, with no filter, through
 * PelneroDB.ExecuteAndPostQuery. Category '2' maps to is_hygiene 1.
 */
namespace DrameTia.Database.Pelnero
{
    class ProcedureCodes
    {
        /// <summary>Sends the procedure codes with their description and hygiene flag.</summary>
        public static bool GetProcedureCodes(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string result = PelneroDB.ExecuteAndPostQuery(@"SELECT Trim(adacode) AS code, Trim(descript) AS description,
                        CASE WHEN category = '2' THEN 1 ELSE 0 END AS is_hygiene
                   FROM admin.proccode",
                SyncSettings.GarleVan.PageSize, "ProcedureCodes" + CurrentClinic, "/api/practicemanagement/procedure_codes", false, true, 0, "", CurrentClinic);
            // The match ignores case, so PelneroDB's "Error" reply fails the task, while
            // "TryAgain" and "No Results" still return true.
            return !result.ToLower().Contains("error");
        }
    }
}
