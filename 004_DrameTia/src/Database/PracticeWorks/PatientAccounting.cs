/*
 * Sends PracticeWorks account-aging rows through DataConnection.ExecuteQuery to the
 * patient-accounting endpoint. It sends either all accounts or those whose "last changed" is at or
 * after Scheduling.LastUpdate. Query builds the column list, and each caller appends its own WHERE
 * text, empty for all rows. A sync mark is recorded only after a reply without "error".
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.PracticeWorks
{
    class PatientAccounting
    {
        /// <summary>
        /// Sends each account's aged balance and insurance estimate, as the other practice kinds
        /// send patient accounting. Returns false on an error reply.
        /// </summary>
        public static bool GetPatientAccounting(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string result = DataConnection.ExecuteQuery(Query(""), SyncSettings.GarleVan.PageSize, "PatientAccounting", "/api/practicemanagement/patient_accounting", false, true);
            if (result.ToLower().Contains("error")) return false;
            SyncSuccess.Sync("patient_accounting", lastUpdate, 0, 0, CurrentClinic);
            return true;
        }

        /// <summary>The accounts whose balance changed since the last update, as UpdateAppointments reads appointments.</summary>
        public static bool UpdatePatientAccounting(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // LastUpdate is parsed with the invariant culture and bound to the "?". An empty or
            // unparsable value makes DateTime.Parse throw before the query runs.
            string result = DataConnection.ExecuteQuery(Query(@" WHERE ""last changed"" >= ?"),
                SyncSettings.GarleVan.PageSize, "PatientAccounting", "/api/practicemanagement/patient_accounting", false, true, 0, "", DateTime.Parse(Scheduling.LastUpdate, System.Globalization.CultureInfo.InvariantCulture));
            if (result.ToLower().Contains("error")) return false;
            // Unlike GetPatientAccounting, this records the mark only for "Success" or "No
            // Results". Another non-error reply, such as "TryAgain" or returned rows, still
            // returns true but leaves the mark unchanged.
            if (result == "Success" || result == "No Results")
            {
                SyncSuccess.Sync("patient_accounting", lastUpdate, 0, 0, CurrentClinic);
            }
            return true;
        }

        private static string Query(string where)
        {
            // patient_portion is the aged total less the insurance estimate, e.g. 100+50+0+0-30 =
            // 120. The guarantor id fills guarantor, ref_id and ref_number alike.
            return @"SELECT ""guarantor id"" AS guarantor, ""guarantor id"" AS ref_id, ""guarantor id"" AS ref_number,
                        ""current"" AS balance_0_30, ""over 30"" AS balance_31_60, ""over 60"" AS balance_61_90, ""over 90"" AS balance_over_90,
                        ""insurance estimate"" AS unbilled_insurance,
                        (""current"" + ""over 30"" + ""over 60"" + ""over 90"" - ""insurance estimate"") AS patient_portion,
                        (""current"" + ""over 30"" + ""over 60"" + ""over 90"") AS balance_total_current
                   FROM ""account aging""" + where;
        }
    }
}
