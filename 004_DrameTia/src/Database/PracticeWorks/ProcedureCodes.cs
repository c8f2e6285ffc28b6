/*
 * Fetches the procedure code definitions that have a medical code and are not obsolete, sorted by
 * code descending, and passes them to ExecuteQuery for posting. False is returned when the
 * response text contains "error".
 */
using DrameTia.Settings;
using System;
using System.ComponentModel.Design;
using System.Linq;
using static PridaNor.Errors;

namespace DrameTia.Database.PracticeWorks
{
    class ProcedureCodes
    {
        public static bool GetProcedureCodes(bool initialSync = false, int CurrentClinic = 1)
        {
            // On a stop request, the skip is recorded through SyncSuccess.Sync before the method
            // returns true.
            if (Config.stopProcess) {
                Jobs.SyncSuccess.Sync("StopProcess = true, skipping Procedure codes", "", 0, 0, 1);
                return true;
            }

            // description uses "CDT Description" when it is longer than 2 characters and falls
            // back to "Description" otherwise. is_hygiene is 1 only for Tx class ID '5', and the
            // three fee schedule columns are sent as empty strings. With returnResults true, the
            // response is the result text itself rather than "Success".
            string response = DataConnection.ExecuteQuery(@"SELECT  ""Medical Code""   AS code,
                           ""Description""                          AS abbreviated_description,
                            CASE WHEN LENGTH(""CDT Description"") > 2 THEN ""CDT Description"" else ""Description"" END AS description,
                           ""Fee sched 1""                          AS procedure_fee,
                           CASE WHEN ""Tx class ID"" = '5' THEN 1
                            ELSE 0 END                              AS is_hygiene,
                            ''                                      AS fee_schedule_description,
                            ''                                      AS reference_fee_schedule,
                            ''                                      AS fee_schedule_data
                      FROM ""Tx Code Defs""
                     WHERE ""Medical Code"" <> '' AND Obsolete != 1
                     ORDER BY ""Medical Code"" DESC",
                  SyncSettings.GarleVan.PageSize, "ProcedureCodes", "/api/practicemanagement/procedure_codes", true);

            if (response.ToLower().Contains("error")) { return false; }

            return true;
        }

    }

}
