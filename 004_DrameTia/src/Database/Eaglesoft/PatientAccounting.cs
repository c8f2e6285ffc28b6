/*
 * Reads the patient_balance rows of patients whose id is one to six digits, posts their aging
 * buckets and derived totals, then records the sync time only on success. GetPatientAccounting
 * defaults to initialSync true, so a call with no arguments is always a full sync, while
 * UpdatePatientAccounting defaults to false.
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Eaglesoft
{
    class PatientAccounting
    {
        /// <summary>
        /// Sends each responsible party's aged balance, insurance estimate and patient portion, as
        /// the other practice kinds send patient accounting. Returns false on an error reply.
        /// </summary>
        public static bool GetPatientAccounting(bool initialSync = true, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The change filter is added only for an incremental call with a stored LastUpdate.
            // Its ? placeholder is bound to the parsed LastUpdate passed in values, and when there
            // is no filter, values is empty.
            string since = initialSync || string.IsNullOrEmpty(Scheduling.LastUpdate) ? "" :
                " AND CAST(b.last_update AS TIMESTAMP) >= ?";
            // patient_portion is the four buckets less the insurance estimate: 100 + 50 + 0 + 20 −
            // 60 gives 110, with balance_total_current 170.
            string result = DataConnection.ExecuteQuery(@"SELECT b.patient_id AS guarantor, b.patient_id AS ref_id, b.patient_id AS ref_number,
                        b.balance_31_60, b.balance_61_90, b.balance_over_90, b.balance_0_30,
                        (b.balance_0_30 + b.balance_31_60 + b.balance_61_90 + b.balance_over_90 - b.estimated_insurance) AS patient_portion,
                        b.estimated_insurance AS unbilled_insurance,
                        (b.balance_0_30 + b.balance_31_60 + b.balance_61_90 + b.balance_over_90) AS balance_total_current
                   FROM patient_balance AS b
                  WHERE b.patient_id REGEXP '^[0-9]{1,6}$'" + since,
                SyncSettings.GarleVan.PageSize, "PatientAccounting", "/api/practicemanagement/patient_accounting",
                values: since == "" ? new object[0] : new object[] { DateTime.Parse(Scheduling.LastUpdate, System.Globalization.CultureInfo.InvariantCulture) });
            if (result.ToLower().Contains("error")) return false;
            SyncSuccess.Sync("patient_accounting", lastUpdate, 0, 0, CurrentClinic);
            return true;
        }

        /// <summary>The accounts changed since the last update.</summary>
        public static bool UpdatePatientAccounting(bool initialSync = false, int CurrentClinic = 1)
        {
            return GetPatientAccounting(initialSync, CurrentClinic);
        }
    }
}
