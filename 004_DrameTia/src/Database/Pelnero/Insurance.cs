/*
 * Reads insurance plans from the Pelnero database, joined with carrier details and plan notes, and
 * posts them to the insurance endpoint through ExecuteAndPostQuery. GetInsurance sends every plan,
 * while UpdateInsurance sends only plans whose last_update is after
 * Scheduling.LastInsuranceUpdate. Both return false only when the result is exactly "Error". Both
 * write the "insurancesync" stamp for clinic 1 only when the result is exactly "Success"; any
 * other result returns true without a stamp.
 */
using System;
using DrameTia.Jobs;

namespace DrameTia.Database.Pelnero
{
    class Insurance
    {
        /// <summary>
        /// Full pull with no date filter. The stop flag is checked first, and a stopped run returns
        /// true with no stamp.
        /// </summary>
        public static bool GetInsurance(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess)
            {
                return true;
            }

            // Taken before the query, so the stamp marks the start of this pull.
            var date1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // The LEFT JOIN to notes yields one row per note for a carrier with several notes.
            // DISTINCT removes only rows that are identical in every column.
            var result = PelneroDB.ExecuteAndPostQuery(@"SELECT DISTINCT
                    ins_id AS reference_id,
                    group_name AS group_name,
                    group_number AS group_number,
                    ins_co_name AS name,
                    carrier.feesched AS fee_schedule,
                    notes.note_text as note,
                    address_line1 AS address,
                    address_line2 AS address2,
                    carrier.city,
                    carrier.state,
                    carrier.zipcode AS zip,
                    carrier.phone,
                    payor_id AS e_claims_payer_id,
                    renew_month,
                    To_char(last_update, 'YYYY-MM-DD') as entry_at

                    FROM

                    admin.v_insurance_plans
                    LEFT JOIN admin.instab2 AS insurance_table ON insurance_table.instabid = admin.v_insurance_plans.insurance_table_id
                    inner join admin.inscarrier as carrier on carrier.insid =  admin.v_insurance_plans.ins_id
                    left join admin.v_insurance_plan_notes as notes on notes.carrier_id = carrier.insid", SyncSettings.GarleVan.PageSize, "Insurance", "/api/opendental/insurance");
            // Exact, case-sensitive string comparisons; a result such as "error" matches neither
            // check and the method returns true.
            if (result =="Error")
            {
                return false;
            }
            if (result == "Success")
            {
                SyncSuccess.Sync("insurancesync", date1,0,0,1);
            }
            return true;
            
        }
        /// <summary>
        /// Same query and result handling as GetInsurance, limited to plans updated after the last
        /// recorded insurance update.
        /// </summary>
        public static bool UpdateInsurance()
        {
            if (Config.stopProcess)
            {
                return true;
            }

            var date1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // The strict greater-than skips plans whose last_update equals the stored value.
            // Quotes in that value are doubled because it is placed inside a SQL literal.
            var result = PelneroDB.ExecuteAndPostQuery(@"SELECT DISTINCT
                    ins_id AS reference_id,
                    group_name AS group_name,
                    group_number AS group_number,
                    ins_co_name AS name,
                    carrier.feesched AS fee_schedule,
                    notes.note_text as note,
                    address_line1 AS address,
                    address_line2 AS address2,
                    carrier.city,
                    carrier.state,
                    carrier.zipcode AS zip,
                    carrier.phone,
                    payor_id AS e_claims_payer_id,
                    renew_month,
                    To_char(last_update, 'YYYY-MM-DD') as entry_at

                    FROM

                    admin.v_insurance_plans
                    LEFT JOIN admin.instab2 AS insurance_table ON insurance_table.instabid = admin.v_insurance_plans.insurance_table_id
                    inner join admin.inscarrier as carrier on carrier.insid =  admin.v_insurance_plans.ins_id
                    left join admin.v_insurance_plan_notes as notes on notes.carrier_id = carrier.insid
                    WHERE admin.v_insurance_plans.last_update > '" + ("" + Scheduling.LastInsuranceUpdate).Replace("'", "''") + @"'", SyncSettings.GarleVan.PageSize, "Insurance", "/api/opendental/insurance");
            if (result == "Error")
            {
                return false;
            }
            if (result == "Success")
            {
                SyncSuccess.Sync("insurancesync", date1, 0, 0,1);
            }
            return true;
            
        }
    }
}
