/*
 * Posts one row per admin.aging record with a nonzero guarid and records the sync time after a
 * reply without "error".
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Pelnero
{
    class PatientAccounting
    {
        /// <summary>Sends each guarantor's total due, as the G4 kind does. Returns false on an error reply.</summary>
        public static bool GetPatientAccounting(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // total_due adds the four aging buckets, so 10, 20, 0 and 5 give 35; guarid is sent as
            // both guarantor and id.
            string result = PelneroDB.ExecuteAndPostQuery(@"SELECT guarid AS guarantor, guarid AS id,
                        (bal0_30 + bal31_60 + bal61_90 + bal91plus) AS total_due
                   FROM admin.aging
                  WHERE guarid != 0",
                SyncSettings.GarleVan.PageSize, "PatientAccounting" + CurrentClinic, "/api/opendental/patient_accounting", false, true, 0, "", CurrentClinic);
            if (result.ToLower().Contains("error")) return false;
            SyncSuccess.Sync("patient_accounting", lastUpdate, 0, 0, CurrentClinic);
            return true;
        }
    }
}
