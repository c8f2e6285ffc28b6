/*
 * Pulls insurance plans, with their carrier details and benefit rows, out of a MySQL-syntax
 * database and hands them to DataConnection.ExecuteQuery, one row per plan, together with a page
 * size, the table name "Insurance" and an insurance API path. GetInsurance selects every plan.
 * UpdateInsurance selects only plans whose edit time is later than Scheduling.LastInsuranceUpdate.
 * Both methods run the same benefit pipeline: each benefit row is labelled, turned into one JSON
 * text, and then joined per plan with GROUP_CONCAT. Each returns true when Config.stopProcess is
 * set or when the text ExecuteQuery returns holds no "error" in any letter case, and false
 * otherwise.
 */
using System;

namespace DrameTia.Database.Eaglesoft
{
    /// <summary>
    /// Both queries apply the same row rules. An entry or edit time of 0001-01-01 00:00:00 becomes
    /// NULL, and a MonetaryAmt of zero or below becomes an empty PlanBenefitLimit. Benefits whose
    /// coverage category has IsHidden = 1 are dropped, while benefits with no category row are
    /// kept. is_family is '1' when any benefit of the plan has CoverageLevel 2, and NULL otherwise.
    /// A change to one query's labels or joins has to be copied into the other, since both pass the
    /// same table name and path.
    /// </summary>
    class Insurance
    {
        /// <summary>
        /// Builds each benefit object by string concatenation, so every value arrives as quoted
        /// text. A benefit with CodeNum &gt; 0 uses its procedure code for both ends, so code P1
        /// with Percent 80 gives {"FromCode":"P1","ToCode":"P1","Percent":"80",...}. A category
        /// benefit is joined to each covspan row of its category, so a category with three spans
        /// yields three objects. GROUP_CONCAT joins a plan's objects with commas and no enclosing
        /// brackets. A plan without benefit rows gets NULL benefits from the LEFT JOIN. No date
        /// filter applies, so each call sends the whole plan table.
        /// </summary>
        public static bool GetInsurance(bool initialSync = false, int CurrentClinic = 1)
        {
            // A set stop flag ends the call before any query runs and still reports true, so a
            // caller cannot tell a stop apart from a finished sync by the return value alone.
            if (Config.stopProcess) { return true; }

            // SET group_concat_max_len must run in the same batch, before the SELECT; it lifts
            // GROUP_CONCAT's cut-off, so a plan with many benefit rows keeps whole JSON. A NULL
            // field gives an empty value, and quotes in a description are escaped.
            if (DataConnection.ExecuteQuery(strQuery:
                    @"SET group_concat_max_len = 4294967295;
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
							                    ELSE '' END 								AS BenefitType,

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
                pageSize: SyncSettings.GarleVan.PageSize,
                tableName: "Insurance",
                postUrl: "/api/practicemanagement/insurance"
                ).ToLower().Contains("error")
            ) return false;

            // Reached only when the stop flag was clear and the lowercased result text contains no
            // "error". That substring check is the only failure signal this method reads from
            // ExecuteQuery.
            return true;
        }


        /// <summary>
        /// Sends only plans whose SecDateTEdit is strictly later than
        /// Scheduling.LastInsuranceUpdate, so a plan edited at exactly that instant is left out.
        /// This method reads that field and never writes it. Plans never edited since the cut-off
        /// produce no rows at all.
        /// </summary>
        public static bool UpdateInsurance()
        {
            // Same stop check as GetInsurance: a stop request returns true with no query run.
            if (Config.stopProcess) { return true; }

            // Unlike GetInsurance, this builds each benefit with JSON_OBJECT, which escapes text
            // itself and writes NULL fields as JSON null and numeric columns as bare numbers
            // rather than quoted text, so the two methods can send differently typed values for
            // the same plan. The cut-off value is pasted into the SQL text. Backslashes are
            // doubled first and single quotes are then doubled, which keeps the value inside its
            // quoted literal so a quote in it cannot close the string early.
            if (DataConnection.ExecuteQuery(strQuery:
                    @"SET group_concat_max_len = 4294967295;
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
                    END                         AS type,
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
							                    ELSE '' END 								AS BenefitType,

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
                    WHERE iplan.SecDateTEdit > '"+ Convert.ToString(Scheduling.LastInsuranceUpdate)?.Replace("\\", "\\\\").Replace("'", "''") + "'",
                pageSize: SyncSettings.GarleVan.PageSize,
                tableName: "Insurance",
                postUrl: "/api/practicemanagement/insurance"
                ).ToLower().Contains("error")
            ) return false;

            // Success here means the stop flag was clear and no error text came back; false is
            // returned only from the error check above.
            return true;
        }
    }
}
