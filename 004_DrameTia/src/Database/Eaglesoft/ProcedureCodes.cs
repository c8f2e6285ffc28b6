
/*
 * Reads the active procedure codes with their descriptions, hygiene flag and fee. If the first
 * query returns exactly "Table not found", it tries a second table layout. Any result other than
 * the exact string "Error" counts as success.
 */
namespace DrameTia.Database.Eaglesoft
{
    internal class ProcedureCodes
    {
        public static bool GetProcedureCodes(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess == true)
            {
                return true;
            }
            
            #region Eaglesoft PTSN and NON-PTSN
            // Rows with status 'I' are left out. is_hygiene is 1 only for service_type_id 1; for
            // example, type 1 gives 1 and type 2 gives 0.
            string Procedure_codes = DataConnection.ExecuteQuery(@"SELECT service_code as code, description as abbreviated_description, description,
                            CASE WHEN service_type_id = 1 THEN 1
                            ELSE 0 END AS is_hygiene,
                                fee as amount,
                                '' AS fee_schedule_data
                                FROM services
                                where status  != 'I'
                             ORDER BY service_type_id", SyncSettings.GarleVan.PageSize, "ProcedureCodes", "/api/practicemanagement/procedure_codes", false, true);
            // The comparison is exact and case-sensitive, so only this precise text starts the
            // second query.
            if (Procedure_codes == "Table not found")
            {
                #region Eaglesoft NON-PTSN
                // The source names contain spaces, so they are double-quoted, and the whole string
                // is written as a verbatim C# string with doubled quotes. This layout has no
                // fee_schedule_data column.
                Procedure_codes = DataConnection.ExecuteQuery(@"SELECT ""Medical Code"" as code, ""User ID"" as abbreviated_description, ""CDT Description"" as description,  ""Recall Tx Code"" as is_hygiene, ""Fee Sched 1"" as amount
                        FROM ""Tx Code Defs""
                        WHERE ""Tx Class ID"" > 4
                        ORDER BY ""Medical Code""", SyncSettings.GarleVan.PageSize, "ProcedureCodes", "/api/practicemanagement/procedure_codes", false, true);
                #endregion
            }
            // The whole result must equal "Error" to fail. A longer message containing that word
            // still returns true.
            if (Procedure_codes == "Error")
            { return false; }
            #endregion
            return true;
        }
    }
}
