/*
 * Posts the Pelnero recalls that belong to a patient (patid not 0). It sends all of them, or,
 * after the first sync, only those modified since Scheduling.LastUpdate. It then records the sync
 * time.
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Pelnero
{
    class Recall
    {
        /// <summary>Sends the patients' pending recalls, as the G4 kind does. Returns false on an error reply.</summary>
        public static bool GetRecall(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            // Taken before the query runs, so the mark given to SyncSuccess is never later than
            // the read.
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The filter is skipped on an initial sync or when LastUpdate is empty. The "?" and
            // its one parameter are added together, so placeholders and values stay in step.
            bool since = !initialSync && !string.IsNullOrEmpty(Scheduling.LastUpdate);
            string result = PelneroDB.ExecuteAndPostQuery(@"SELECT patid AS patient_reference_id, To_char(duedate, 'YYYY-MM-DD') AS due_at,
                        Trim(recalltype) AS type, status AS reference_status
                   FROM admin.recall
                  WHERE patid != 0" + (since ? " AND automodifiedtimestamp > ?" : ""),
                SyncSettings.GarleVan.PageSize, "Recalls" + CurrentClinic, "/api/practicemanagement/recalls", false, true, 0, "", CurrentClinic,
                since ? new object[] { DateTime.Parse(Scheduling.LastUpdate, System.Globalization.CultureInfo.InvariantCulture) } : new object[0]);
            if (result.ToLower().Contains("error")) return false;
            SyncSuccess.Sync("recalls", lastUpdate, 0, 0, CurrentClinic);
            return true;
        }
    }
}
