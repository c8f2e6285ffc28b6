/*
 * Sends planned procedures for one clinic to the treatment plan endpoint, limited to active
 * patients who have an appointment on or after a cutoff. The cutoff is the configured minimum
 * record date on an initial sync and the scheduler's last update otherwise. In multi-clinic setups
 * the appointment subquery is also limited to the office's reference id. Exceptions are logged and
 * return false, and a successful or empty result records the sync time under this clinic.
 */
using System;
using Newtonsoft.Json;
using System.Web;

namespace DrameTia.Database.OpenDental
{
    class TreatmentPlans
    {
        public static int multiples = 500;
        public static int maxPatients = 1000000;
        public static bool GetTreatmentPlans(bool initialSync = false, int CurrentClinic = 1)
        {
            DrameTia.Settings.Office office = DrameTia.Settings.Office.GetOffice(CurrentClinic);
            try
            {
                string LastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (Config.stopProcess)
                {
                    return true;
                }   
                string minimumDate = SyncSettings.GarleVan.MinimumRecordDate;

                if (!initialSync) {
                    // Incremental runs narrow the cutoff to the last scheduler update, so only
                    // patients with appointments from then on are considered.
                    minimumDate = Scheduling.LastUpdate;
                }

                // Doubles backslashes and single quotes so the date stays inside one quoted SQL
                // literal; for example O'X becomes O''X, and null becomes an empty string.
                string safeMinimumDate = (minimumDate ?? "").Replace("\\", "\\\\").Replace("'", "''");
                
                // Keeps procedures with ProcStatus 1 that have no appointment or one whose
                // AptStatus is outside the listed set, and drops rows with a zero plan date. The
                // results go out in pages of 500 under a job key that includes the clinic number.
                string result = DataConnection.ExecuteQuery(@"SELECT
                        pl.ProcNum AS reference_id,
                        p.PatNum AS patient_reference_id,
                        pc.ProcCode AS procedure_code,
                        pc.AbbrDesc AS description,
                        pl.ToothNum AS tooth_num,
                        DATE_FORMAT(pl.DateTP, '%Y-%m-%d') AS planned_date,
                        pl.ProcFee
                    FROM
                        procedurelog pl
                    INNER JOIN patient p ON p.PatNum = pl.PatNum AND p.PatStatus = 0
                    INNER JOIN procedurecode pc ON pl.CodeNum = pc.CodeNum
                    LEFT JOIN appointment ap ON pl.AptNum = ap.AptNum
                    INNER JOIN (
                        SELECT DISTINCT PatNum
                        FROM appointment
                        WHERE aptdatetime >= '" + safeMinimumDate + @"'
                        " + (Config.MultiClinic ? " AND ClinicNum = " + office.ReferenceId : "") + @"
                    ) future_appt ON future_appt.PatNum = pl.PatNum
                    WHERE
                        pl.ProcStatus = 1
                        AND (ap.AptNum IS NULL OR ap.AptStatus NOT IN (1,2,3,4,6))
                        AND pl.DateTP !=""0000-00-00""",500, "ODPatients" + CurrentClinic.ToString(), "/api/opendental/treatment_plan");
                if (result == "Success" || result == "No Results")
                {
                    Jobs.SyncSuccess.Sync("treatment_plan", LastUpdate, 0, 0, CurrentClinic);
                    return true;
                }

                // Any other status, including an error string, still returns true; only an
                // exception returns false.
                return true;

            }
            catch (Exception ex)
            {
                Program.WriteLine("Error with getting patients: " + ex.Message, true, 5);
                return false;
            }

            
        }
    } 
}
