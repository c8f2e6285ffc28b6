/*
 * Sends each patient's recall date as a 'Recall' row, keyed by the last 12 characters of the
 * patient id, to the recalls endpoint through DB.ExecuteQuery with a page size of 500. A row must
 * pass two filters: the patient record was updated on or after a cut-off (36 months back on an
 * initial sync, Scheduling.LastUpdate otherwise), and the recall date is no more than three years
 * before the database server's current time. It returns true whatever the query returns.
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Dolphin
{
    class Recall
    {
        public static bool GetRecall(bool initialSync = false, int CurrentClinic = 1)
        {
            Settings.Office officeSettings = Settings.Office.GetOffice(CurrentClinic);
            if (Config.stopProcess)
            {
                return true;
            }

            string sDate = "";
            // filter for demo

            {                
                DateTime filterDate = DateTime.Now;
                filterDate = filterDate.AddMonths(-36);
                sDate = filterDate.ToString("yyyy-MM-dd HH:mm:ss");
            }

            if (!initialSync)
            {
                sDate = $"{Scheduling.LastUpdate}".Replace("'", "''");
            }

            string referenceId = $"{officeSettings?.ReferenceId}".Replace("'", "''");

            // previous_at and scheduled_at are always NULL. A NULL patRecallDate fails the date
            // comparison, so patients without one are left out.
            DB.ExecuteQuery($@"SELECT RIGHT(patid, 12)                            AS reference_id,
                           RIGHT(patid, 12)                            AS patient_reference_id,
                           CAST([patRecallDate] AS date)               AS due_at,
                           NULL                                        AS previous_at,
                           NULL                                        AS scheduled_at,
                           'Recall'                                    AS type
                    FROM   [DolphinPlatform].[dbo].[patients]
                            WHERE patDateUpdated >= '" + sDate + "' AND  patRecallDate >=DATEADD(year,-3,GETDATE())" +
                (Config.MultiClinic ? $" AND locID = '{referenceId}'" : "")
                                      , 500, "complete_patients", "/api/practicemanagement/recalls", false, true, 0, "", CurrentClinic);
            return true;
        }
    }
}
