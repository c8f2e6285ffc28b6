using DrameTia.Jobs;
using DrameTia.Settings;
using System;

namespace DrameTia.Database.OpenDental
{
    class PatientAccounting
    {
        /// <summary>
        /// Sends each guarantor's aged balance, insurance estimate and patient portion, as the
        /// other practice kinds send patient accounting. A full sync sends every guarantor with a
        /// balance; an incremental one only those changed since the last update.
        /// </summary>
        public static bool GetPatientAccounting(bool initialSync = false, int CurrentClinic = 1)
        {
            Office office = Office.GetOffice(CurrentClinic);
            string dateSaved = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (Config.stopProcess) return true;

            string query = @"SELECT p.PatNum AS guarantor, p.PatNum AS ref_id, p.PatNum AS ref_number,
                        p.Bal_31_60 AS balance_31_60, p.Bal_61_90 AS balance_61_90, p.BalOver90 AS balance_over_90,
                        p.Bal_0_30 AS balance_0_30, ROUND(p.BalTotal - p.InsEst, 2) AS patient_portion,
                        p.InsEst AS unbilled_insurance, p.BalTotal AS balance_total_current
                   FROM patient p
                  WHERE p.Guarantor = p.PatNum AND (p.BalTotal != 0 OR p.InsEst != 0)"
                + (initialSync ? "" : " AND p.DateTStamp >= @p0")
                + (Config.MultiClinic ? " AND p.ClinicNum = @p1" : "");
            string result = DataConnection.ExecuteQuery(query, SyncSettings.GarleVan.PageSize, "PatientAccounting" + CurrentClinic, "/api/opendental/patient_accounting", false, true, 0, null, office.id, Scheduling.LastUpdate, office.ReferenceId);
            if (result.ToLower().Contains("error")) return false;

            SyncSuccess.Sync("patient_accounting", dateSaved, 0, 0, CurrentClinic);
            return true;
        }
    }
}
