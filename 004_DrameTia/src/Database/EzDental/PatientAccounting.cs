/*
 * Builds per-guarantor account balances and sends them to the patient accounting endpoint. Aging
 * rows from the shared store are joined to patients by guarantor and filtered to those with recent
 * payment or billing activity or any non-empty aging bucket. Claims not yet received are summed
 * per guarantor, and a left join with those sums splits each total into patient portion and open
 * insurance. The sync time recorded at the end is captured before any of this work starts.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using PridaNor;
using DrameTia.Database.ParseFile;
using DrameTia.JSONDataOutput;
using DrameTia.Jobs;
using DrameTia.Settings;

namespace DrameTia.Database.EzDental {
    class PatientAccounting
    {
        public static int maxid = 1000000;
        public static int increment = 3000;

        /// <summary>
        /// Sends one row per guarantor with aging buckets, patient portion and open insurance;
        /// returns false only when the aging or the claim table is not loaded.
        /// </summary>
        public static bool GetPatientAccounting(bool initialSync = false, int CurrentClinic = 1)
        {

            Office clinic = Office.GetOffice(CurrentClinic);
            // Taken before parsing so the recorded sync time marks when this run began.
            string dateSaved = DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss");

            DataTable aging = DataQuickStore.aging;
            if (aging == null)
                return false;

            // The bucket values stay as stored, so an empty string means no balance in that
            // bucket.
            DataTable aging_sub = CustomLINQtoDataSetMethods.ToDataTable(aging.AsEnumerable().Select(
                    table1 => new
                    {
                        guarantor = table1["GuaratorId"],
                        billing_0_30 = table1["Aging0to30"],
                        billing_31_60 = table1["Aging31to60"],
                        billing_61_90 = table1["Aging61to90"],
                        billing_over_90 = table1["Aging91plus"],
                        LastPayDate = table1["LastPayDate"],
                        LastInsurancePayDate = table1["LastInsurancePayDate"],
                        LastBillingDate = table1["LastBillingDate"]
                    }
                ));

            // The patient table is used without a check and must already be loaded in the shared
            // store.
            DataTable pat = DataQuickStore.patients;
            DataTable claim = ETL.ParseTable("CLAIM", false);
            if (claim == null)
                return false;

            DataTable procCo2= ETL.ParseTable("PROC_CO2", false);

            // The cutoff must be in yyyy-MM-dd HH:mm:ss form, as the ParseExact calls below
            // require.
            string dateLimit = SyncSettings.GarleVan.MinimumRecordDate;
            if (!initialSync)
                dateLimit = Scheduling.LastUpdate;

            // An empty date counts as 2015-01-01. A row passes if any of the three dates is after
            // the cutoff or any bucket is non-empty. With a cutoff of 2020-05-01 00:00:00, a
            // LastPayDate of 2020-05-02 passes.
            DataTable dt = CustomLINQtoDataSetMethods.ToDataTable((from a in aging_sub.AsEnumerable()
                            join pt in pat.AsEnumerable()
                                on a["guarantor"] equals pt["GuarId"]
                            where DateTime.ParseExact(string.IsNullOrEmpty((string)a["LastPayDate"]) ? "2015-01-01" : (string)a["LastPayDate"], @"yyyy-MM-dd", CultureInfo.InvariantCulture)
                                > DateTime.ParseExact(dateLimit, @"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                || DateTime.ParseExact(string.IsNullOrEmpty((string)a["LastInsurancePayDate"]) ? "2015-01-01" : (string)a["LastInsurancePayDate"], @"yyyy-MM-dd", CultureInfo.InvariantCulture)
                                > DateTime.ParseExact(dateLimit, @"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                || DateTime.ParseExact(string.IsNullOrEmpty((string)a["LastBillingDate"]) ? "2015-01-01" : (string)a["LastBillingDate"], @"yyyy-MM-dd", CultureInfo.InvariantCulture)
                                > DateTime.ParseExact(dateLimit, @"yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                || !string.IsNullOrEmpty((string)a["billing_0_30"]) || !string.IsNullOrEmpty((string)a["billing_31_60"]) ||
                                !string.IsNullOrEmpty((string)a["billing_61_90"]) || !string.IsNullOrEmpty((string)a["billing_over_90"])
                            select new
                            {
                                // The guarantor id fills the reference, patient and family ids.
                                // TotalBalance treats each empty bucket as 0.00, so buckets
                                // "120.50", "", "30" and "" give 150.5.
                                reference_guarantor_id = pt["GuarId"],
                                patient_id = pt["GuarId"],
                                family_id = pt["GuarId"],
                                balance_31_60 = a["billing_31_60"],
                                balance_61_90 = a["billing_61_90"],
                                balance_over_90 = a["billing_over_90"],
                                balance_0_30 = a["billing_0_30"],
                                TotalBalance = Convert.ToDouble((string)a["billing_0_30"] == "" ? "0.00" : a["billing_0_30"]) + Convert.ToDouble((string)a["billing_31_60"] == "" ? "0.00" : a["billing_31_60"]) + Convert.ToDouble((string)a["billing_61_90"] == "" ? "0.00" : a["billing_61_90"]) + Convert.ToDouble((string)a["billing_over_90"] == "" ? "0.00" : a["billing_over_90"])

                            }).Distinct());

            // Only claims with an empty DateReceived count as open. Each amount is rounded to two
            // places before summing per guarantor, so 100.004 and 50.006 sum to 150.01.
            var claimEntities = claim.AsEnumerable()
            .Where(table1 => string.IsNullOrEmpty((string)table1["DateReceived"]))
                .Select(table1 => new
                {
                    guarantor = table1["GuarId"],
                    total_billed = table1["TotalBilled"],
                    estimate = table1["Estimate"]
                }).GroupBy(s => new { guarantor = s.guarantor }, (key, g) => new {
                    guarantor = key.guarantor,
                    total_billed = g.Sum(x => Math.Round(Convert.ToDecimal(x.total_billed), 2)),
                    estimate = g.Sum(x => Math.Round(Convert.ToDecimal(x.estimate),2))
                });
            DataTable outstandingInsurance = CustomLINQtoDataSetMethods.ToDataTable(claimEntities);


            // Guarantors with no open claims keep their full total as patient portion and get zero
            // insurance. Otherwise, a total of 150.5 with estimate 80 and billed 100 gives a
            // patient portion of 70.5 and a balance_total_current of 20.
            var amounts = from b in dt.AsEnumerable()
                          join o in outstandingInsurance.AsEnumerable() on b["reference_guarantor_id"] equals o["guarantor"] into OuterJoin
                          from oj in OuterJoin.DefaultIfEmpty()
                          select new
                          {
                              guarantor = b["reference_guarantor_id"],
                              ref_id = b["reference_guarantor_id"],
                              ref_number = b["reference_guarantor_id"],
                              balance_31_60 = b["balance_31_60"],
                              balance_61_90 = b["balance_61_90"],
                              balance_over_90 = b["balance_over_90"],
                              balance_0_30 = b["balance_0_30"],
                              patient_portion = oj == null ? b["TotalBalance"] : (Convert.ToDouble(b["TotalBalance"]) - Convert.ToDouble(oj["estimate"])),
                              unbilled_insurance = oj == null ? (object)0 : oj["total_billed"],
                              balance_total_current=oj==null?0: (Convert.ToDouble(oj["total_billed"]) - Convert.ToDouble(oj["estimate"]))
                          };
            var dt2 = CustomLINQtoDataSetMethods.ToDataTable(amounts);

            DatabaseTools.GenericReader(null, 500, "/api/opendental/patient_accounting", 0, false, true, "", dt2, "EZPatientAccounting", clinic);

            // Records the patient_accounting sync with the start time captured above.
            SyncSuccess.Sync("patient_accounting", dateSaved, 0, 0, 1, null);

            return true;
        }
    }
}
