/*
 * Reads insurance plans from the practice database, each with its carrier and a flattened list of
 * its coverage benefits, and hands the query to DataConnection.ExecuteQuery along with the page
 * size, the label "Insurance" and the "/api/opendental/insurance" path for the upload.
 * GetInsurance sends every plan. UpdateInsurance adds a filter on each plan's last-edit time
 * against Scheduling.LastInsuranceUpdate, and it builds each benefit with JSON_OBJECT instead of
 * hand-built strings. Both methods stop early and report success when Config.stopProcess is set;
 * otherwise they judge the outcome only by whether the returned text contains "error" in any
 * letter case. Entry and edit times equal to 0001-01-01 00:00:00 are sent as NULL, and the two
 * queries repeat the same joins and code-to-name mappings, so a change to one mapping must be made
 * in both for full and incremental uploads to match.
 */
using System;
using System.Linq;

namespace DrameTia.Database.PracticeWorks
{
    /// <summary>
    /// Each benefit row takes its codes from the linked procedure when CodeNum is above zero, so
    /// FromCode and ToCode both hold that one procedure code. Otherwise the codes come from every
    /// covspan range of the benefit's category, so a category with two ranges yields two benefit
    /// objects. Hidden categories are dropped, but a benefit with no category is kept because
    /// IsHidden is then NULL. A MonetaryAmt of zero or less becomes an empty limit. is_family is
    /// '1' when any of the plan's benefits has CoverageLevel 2, and NULL otherwise.
    /// </summary>
    class Insurance
    {
        /// <summary>
        /// Fetches data and posts it to GarleVan's API
        /// </summary>
        public static bool GetInsurance(bool initialSync = false, int CurrentClinic = 1)
        {
			// Checked before the query string is built, so a stop request skips both the database
			// read and the upload; this method makes no further stop check once ExecuteQuery has
			// been called.
			if (Config.stopProcess)
			{
				// A stop returns true, the same value as a successful upload, so a caller cannot
				// tell a skipped run from a completed one by the result alone.
				return true;
			}

            // group_concat_max_len is raised in the same batch because GROUP_CONCAT silently
            // truncates a plan's benefit list at its limit. Each benefit object is built by
            // CONCAT_WS, so a NULL field gives an empty value, and a Description's quotes and
            // backslashes are escaped. Here the benefits are comma-joined objects without
            // enclosing brackets.
            if (DataConnection.ExecuteQuery
			(@"SET group_concat_max_len = 4294967295;
                    SELECT DISTINCT
                    iplan.plannum                                   AS reference_id,
                    iplan.groupname                                 AS group_name,
                    iplan.groupnum                                  AS group_number,
                    iplan.MonthRenew                                as renew_month,
                    family_plan                                     AS is_family,
                    iplan.feesched                                  AS fee_schedule,
                    iplan.plannote                                  AS note,
                    CASE WHEN Date_format(iplan.SecDateEntry, '%Y-%m-%d %T') = '0001-01-01 00:00:00'
                    THEN NULL
                    ELSE Date_format(iplan.SecDateEntry, '%Y-%m-%d %T')
                    END AS entry_at,
                    CASE WHEN Date_format(iplan.SecDateTEdit, '%Y-%m-%d %T') = '0001-01-01 00:00:00'
                    THEN NULL
                    ELSE Date_format(iplan.SecDateTEdit, '%Y-%m-%d %T')
                    END AS modified_at,
                    CASE
                        WHEN iplan.plantype = '' THEN 'Percentage'
                        WHEN iplan.plantype = 'p' THEN 'PPO Percentage'
                        WHEN iplan.plantype = 'f' THEN 'Flat Copay'
                        WHEN iplan.plantype = 'c' THEN 'Capitation'
                        ELSE 'Undefined'
                    END                                             AS type,
                    carrier.carriername                             AS name,
                    carrier.address,
                    carrier.address2,
                    carrier.city,
                    carrier.state,
                    carrier.zip,
                    carrier.phone,
                    carrier.electid                                 AS e_claims_payer_id,
                    plan_benefits.benefit_details                   as benefits
                    FROM insplan AS iplan
	                    LEFT JOIN(SELECT plannum, family_plan, GROUP_CONCAT(benefit_details) as benefit_details
	                    FROM(
		                    SELECT plannum, family_plan,

			                    CONCAT_WS('',
				                    '{""FromCode"":""',FromCode,
				                    '"",""ToCode"":""',ToCode,
				                    '"",""Percent"":""',Percent,
				                    '"",""PlanBenefitLimit"":""',Amount,
				                    '"",""CatDescription"":""',REPLACE(REPLACE(Description, '\\', '\\\\'), '""', '\\""'),
				                    '"",""BenefitType"":""', BenefitType,
				                    '"",""benefit_time_period"":""', benefit_time_period,
				                    '"",""benefit_coverage_level"":""', benefit_coverage_level,
				                    '"",""Quantity"":""',Quantity,
				                    '"",""QuantityQualifier"":""',QuantityQualifier,
                                    '""}'
		                    ) AS benefit_details
		                    FROM(
		                    SELECT DISTINCT b.plannum,
                    family_plan,
			                    CASE WHEN b.CodeNum > 0
					                    THEN proccode
					                    ELSE FromCode
			                    END AS FromCode,

			                    CASE WHEN b.CodeNum > 0
					                    THEN proccode
					                    ELSE ToCode
			                    END AS ToCode,
			                    Percent, Description,
			                    CASE
					                    WHEN MonetaryAmt <=0 THEN ''
					                    ELSE MonetaryAmt
			                    END AS Amount,

			                    CASE WHEN BenefitType=0 THEN 'ActiveCoverage'
					                    WHEN BenefitType=1 THEN 'CoInsurance'
					                    WHEN BenefitType=2 THEN 'Deductible'
					                    WHEN BenefitType=3 THEN 'CoPayment'
					                    WHEN BenefitType=4 THEN 'Exclusions'
					                    WHEN BenefitType=5 THEN 'Limitations'
			                    ELSE '' END 				AS BenefitType,

			                    CASE
					                    WHEN TimePeriod = '0' THEN 'None'
					                    WHEN TimePeriod = '1' THEN 'ServiceYear'
					                    WHEN TimePeriod = '2' THEN 'CalendarYear'
					                    WHEN TimePeriod = '3' THEN 'Lifetime'
					                    WHEN TimePeriod = '4' THEN 'Years'
			                    ELSE 'Undefined'
			                    END                         AS benefit_time_period,
			                    CASE
								                    WHEN CoverageLevel = '0' THEN 'None specified - Typical for percentages and copayments.'
								                    WHEN CoverageLevel = '1' THEN 'Individual'
								                    WHEN CoverageLevel = '2' THEN 'Family'
								                    ELSE 'Undefined'
			                    END                         AS benefit_coverage_level,
			                    Quantity,
			                    CASE
								                    WHEN QuantityQualifier = '0' THEN 'None'
								                    WHEN QuantityQualifier = '1' THEN 'NumberOfServices'
								                    WHEN QuantityQualifier = '2' THEN 'AgeLimit'
								                    WHEN QuantityQualifier = '3' THEN 'Visits'
								                    WHEN QuantityQualifier = '4' THEN 'Years'
								                    WHEN QuantityQualifier = '5' THEN 'Months'
								                    ELSE 'Undefined'
			                    END                         AS QuantityQualifier

		                    FROM benefit as b
		                    LEFT JOIN (SELECT DISTINCT plannum, '1' as family_plan from benefit where CoverageLevel = 2) as pn on b.PlanNum = pn.PlanNum
		                    LEFT JOIN (SELECT CovCatNum, Description, IsHidden FROM covcat) AS benefit_cat ON benefit_cat.covcatnum = b.covcatnum
		                    LEFT JOIN (SELECT CovCatNum, FromCode, ToCode FROM covspan) AS benefit_codes ON benefit_codes.covcatnum = b.covcatnum
		                    LEFT JOIN procedurecode AS pcodes ON pcodes.CodeNum = b.codenum
	                    WHERE (IsHidden != 1 OR IsHidden IS NULL)
	                    )AS results
                    ) AS details

                    GROUP BY plannum
                    ) AS plan_benefits ON plan_benefits.plannum = iplan.PlanNum
                    LEFT JOIN carrier AS carrier ON carrier.CarrierNum = iplan.carriernum",
            SyncSettings.GarleVan.PageSize, "Insurance", "/api/opendental/insurance", false).ToLower().Contains("error"))
            {
                // The match is made on the lowercased text, so "Error", "ERROR" or "error"
                // anywhere in the returned string gives false, even inside a longer word such as
                // "errors". Any text without those letters in that order counts as success.
                return false;
            }
            // True here means only that the returned text held no "error"; it does not report how
            // many plans or pages were sent.
            return true;
        }



        /// <summary>
        /// Sends only plans edited since the last insurance update, in pages of
        /// SyncSettings.GarleVan.PageSize, to the same endpoint as the full upload. Returns false
        /// only when the upload result mentions an error. initialSync and CurrentClinic are not
        /// read here.
        /// </summary>
        public static bool UpdateInsurance(bool initialSync = false, int CurrentClinic = 1)
        {
			// This is the same early exit as the full upload: a stop request skips the incremental
			// read before the timestamp is formatted or any query runs.
			if (Config.stopProcess)
			{
				return true;
			}
			// Unlike the full upload, each benefit is built with JSON_OBJECT, which quotes and
			// escapes Description itself and writes a NULL field as JSON null rather than an empty
			// value; the benefits column is still a comma-joined list of objects without enclosing
			// brackets. The WHERE clause filters plans only, so each plan that is sent keeps its
			// whole benefit list. The timestamp text has every backslash and every single quote
			// doubled, so a value such as 12'30 becomes 12''30 and stays inside the quoted
			// literal. The comparison is strict, so a plan whose SecDateTEdit equals the stored
			// time is not sent.
			if (DataConnection.ExecuteQuery
			(@"SET group_concat_max_len = 4294967295;
                    SELECT DISTINCT
                    iplan.plannum AS reference_id,
                    iplan.groupname AS group_name,
                    iplan.groupnum AS group_number,
                    iplan.MonthRenew as renew_month,
                    family_plan AS is_family,
                    iplan.feesched AS fee_schedule,
                    iplan.plannote AS note,
                    CASE WHEN Date_format(iplan.SecDateEntry, '%Y-%m-%d %T') = '0001-01-01 00:00:00'
                    THEN NULL
                    ELSE Date_format(iplan.SecDateEntry, '%Y-%m-%d %T')
                    END AS entry_at,
                    CASE WHEN Date_format(iplan.SecDateTEdit, '%Y-%m-%d %T') = '0001-01-01 00:00:00'
                    THEN NULL
                    ELSE Date_format(iplan.SecDateTEdit, '%Y-%m-%d %T')
                    END AS modified_at,
                    CASE
                        WHEN iplan.plantype = '' THEN 'Percentage'
                        WHEN iplan.plantype = 'p' THEN 'PPO Percentage'
                        WHEN iplan.plantype = 'f' THEN 'Flat Copay'
                        WHEN iplan.plantype = 'c' THEN 'Capitation'
                        ELSE 'Undefined'
                    END AS type,
                    carrier.carriername AS name,
                    carrier.address,
                    carrier.address2,
                    carrier.city,
                    carrier.state,
                    carrier.zip,
                    carrier.phone,
                    carrier.electid             AS e_claims_payer_id,
                    plan_benefits.benefit_details as benefits
                    FROM insplan AS iplan
	                    LEFT JOIN(

	                    SELECT plannum, family_plan, GROUP_CONCAT(benefit_details) as benefit_details
	                    FROM(
		                    SELECT plannum, family_plan,

			                    JSON_OBJECT(
				                    'FromCode',FromCode,
				                    'ToCode',ToCode,
				                    'Percent',Percent,
				                    'PlanBenefitLimit',Amount,
				                    'CatDescription',Description,
				                    'BenefitType', BenefitType,
				                    'benefit_time_period', benefit_time_period,
				                    'benefit_coverage_level', benefit_coverage_level,
				                    'Quantity',Quantity,
				                    'QuantityQualifier',QuantityQualifier
		                    ) AS benefit_details
		                    FROM(
		                    SELECT DISTINCT b.plannum,
                    family_plan,
			                    CASE WHEN b.CodeNum > 0
					                    THEN proccode
					                    ELSE FromCode
			                    END AS FromCode,

			                    CASE WHEN b.CodeNum > 0
					                    THEN proccode
					                    ELSE ToCode
			                    END AS ToCode,
			                    Percent, Description,
			                    CASE
					                    WHEN MonetaryAmt <=0 THEN ''
					                    ELSE MonetaryAmt
			                    END AS Amount,

			                    CASE WHEN BenefitType=0 THEN 'ActiveCoverage'
					                    WHEN BenefitType=1 THEN 'CoInsurance'
					                    WHEN BenefitType=2 THEN 'Deductible'
					                    WHEN BenefitType=3 THEN 'CoPayment'
					                    WHEN BenefitType=4 THEN 'Exclusions'
					                    WHEN BenefitType=5 THEN 'Limitations'
			                    ELSE '' END 				AS BenefitType,

			                    CASE
					                    WHEN TimePeriod = '0' THEN 'None'
					                    WHEN TimePeriod = '1' THEN 'ServiceYear'
					                    WHEN TimePeriod = '2' THEN 'CalendarYear'
					                    WHEN TimePeriod = '3' THEN 'Lifetime'
					                    WHEN TimePeriod = '4' THEN 'Years'
			                    ELSE 'Undefined'
			                    END                         AS benefit_time_period,
			                    CASE
								                    WHEN CoverageLevel = '0' THEN 'None specified - Typical for percentages and copayments.'
								                    WHEN CoverageLevel = '1' THEN 'Individual'
								                    WHEN CoverageLevel = '2' THEN 'Family'
								                    ELSE 'Undefined'
			                    END                         AS benefit_coverage_level,
			                    Quantity,
			                    CASE
								                    WHEN QuantityQualifier = '0' THEN 'None'
								                    WHEN QuantityQualifier = '1' THEN 'NumberOfServices'
								                    WHEN QuantityQualifier = '2' THEN 'AgeLimit'
								                    WHEN QuantityQualifier = '3' THEN 'Visits'
								                    WHEN QuantityQualifier = '4' THEN 'Years'
								                    WHEN QuantityQualifier = '5' THEN 'Months'
								                    ELSE 'Undefined'
			                    END                         AS QuantityQualifier

		                    FROM benefit as b
		                    LEFT JOIN (SELECT DISTINCT plannum, '1' as family_plan from benefit where CoverageLevel = 2) as pn on b.PlanNum = pn.PlanNum
		                    LEFT JOIN (SELECT CovCatNum, Description, IsHidden FROM covcat) AS benefit_cat ON benefit_cat.covcatnum = b.covcatnum
		                    LEFT JOIN (SELECT CovCatNum, FromCode, ToCode FROM covspan) AS benefit_codes ON benefit_codes.covcatnum = b.covcatnum
		                    LEFT JOIN procedurecode AS pcodes ON pcodes.CodeNum = b.codenum
	                    WHERE (IsHidden != 1 OR IsHidden IS NULL)
	                    )AS results
                    ) AS details
	                    GROUP BY plannum
                    ) AS plan_benefits ON plan_benefits.plannum = iplan.PlanNum
                    LEFT JOIN carrier AS carrier ON carrier.CarrierNum = iplan.carriernum
                    WHERE iplan.SecDateTEdit > '" + Convert.ToString(Scheduling.LastInsuranceUpdate).Replace("\\", "\\\\").Replace("'", "''") + @"'",
            SyncSettings.GarleVan.PageSize, "Insurance", "/api/opendental/insurance", false).ToLower().Contains("error"))
            {
                // Neither path in this method changes Scheduling.LastInsuranceUpdate, so the next
                // call filters from the same time unless other code moves it.
                return false;
            }
            // As with the full upload, true reflects only the absence of "error" in the returned
            // text, not whether any plan matched the edit-time filter.
            return true;
        }
    }
}
