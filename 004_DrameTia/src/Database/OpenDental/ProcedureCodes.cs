namespace DrameTia.Database.OpenDental
{
    class ProcedureCodes
    {
        /// <summary>
        /// Sends the procedure codes with their standard fee. Codes of the hygiene category are
        /// marked is_hygiene. Returns false only on an error reply.
        /// </summary>
        public static bool GetProcedureCodes(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string response = DataConnection.ExecuteQuery(@"SELECT pc.ProcCode AS code,
                           pc.AbbrDesc AS abbreviated_description,
                           pc.Descript AS description,
                           IFNULL((SELECT f.Amount FROM fee f WHERE f.CodeNum = pc.CodeNum ORDER BY f.FeeSched LIMIT 1), 0) AS procedure_fee,
                           CASE WHEN pc.IsHygiene = 1 THEN 1 ELSE 0 END AS is_hygiene
                      FROM procedurecode pc
                     WHERE CHAR_LENGTH(pc.ProcCode) > 0
                     ORDER BY pc.ProcCode DESC",
                SyncSettings.GarleVan.PageSize, "ProcedureCodes" + CurrentClinic, "/api/opendental/procedure_codes", false, true, 0, null, CurrentClinic);
            return !response.ToLower().Contains("error");
        }
    }
}
