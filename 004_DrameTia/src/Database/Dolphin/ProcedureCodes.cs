/*
 * Sends active appointment types (atstatus = 1) as procedure codes through DB.ExecuteQuery,
 * marking a type as hygiene ('1') when its description contains "recall". It records a sync time
 * under "procedures" unless the returned text contains "error" in any letter case.
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Dolphin
{
    class ProcedureCodes
    {
        public static int multiples = 5000;

        public static bool GetProcedureCodes(bool initialSync = false, int CurrentClinic = 1)
        {
            Settings.Office.GetOffice(CurrentClinic);
            string last = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            if (Config.stopProcess)
            {
                return true;
            }

            string err = DB.ExecuteQuery(
                $@"SELECT
                    CASE
                    WHEN [atDescription] LIKE '%recall%' THEN '1'
                    ELSE '0'
                    END AS is_hygiene,
                    [atCode] as code,
                    [atDescription] as abbreviated_description,
                    [atDescription] as description
                    FROM   [DolphinPlatform].[dbo].[AppointmentTypes]
                    WHERE  atstatus  = 1", SyncSettings.GarleVan.PageSize, "procedures", "/api/practicemanagement/procedure_codes", false, true, 0, "", CurrentClinic);
            if (err == "No Results")
            {
                // The static value persists across calls, so repeated "No Results" replies give
                // 5000, then 10000, then 20000. That reply does not contain "error", so the run
                // still records success.
                multiples *= 2;
            }

            if (err.ToLower().Contains("error"))
            {
                return false;
            }

            DrameTia.Jobs.SyncSuccess.Sync("procedures", last, 0, 0, 1);
            return true;
        }
    }
}
