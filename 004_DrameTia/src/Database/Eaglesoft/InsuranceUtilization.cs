using System;

namespace DrameTia.Database.Eaglesoft
{
    class InsuranceUtilization
    {
        /// <summary>
        /// Sends, for each patient with a plan, what the plan paid this year and last year, as the
        /// other practice kinds send insurance utilization. Returns false on an error reply.
        /// </summary>
        public static bool GetInsuranceUtilization(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string result = DataConnection.ExecuteQuery(@"SELECT c.patient_id AS patient_reference_id,
                        c.insurance_company_id AS primary_insurance_plan,
                        SUM(CASE WHEN YEAR(c.date_of_claim) = YEAR(NOW()) THEN c.total_paid ELSE 0 END) AS primary_used,
                        SUM(CASE WHEN YEAR(c.date_of_claim) = YEAR(NOW()) - 1 THEN c.total_paid ELSE 0 END) AS primary_used_last_year
                   FROM claims AS c
                  WHERE c.patient_id REGEXP '^[0-9]{1,6}$'
                  GROUP BY c.patient_id, c.insurance_company_id",
                SyncSettings.GarleVan.PageSize, "InsuranceUtilization", "/api/practicemanagement/insurance_utilization");
            return !result.ToLower().Contains("error");
        }
    }
}
