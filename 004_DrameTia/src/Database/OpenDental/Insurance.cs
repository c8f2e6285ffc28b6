/*
 * Reads insurance plans, their carriers and each plan's benefits from the MySQL database and
 * passes every result set to DataConnection.ExecuteQuery, tagged with the clinic's office id.
 * GetInsurance walks all plans in plan-number windows and widens the window after any window that
 * comes back empty. UpdateInsurance reads, in one query, only the plans edited after
 * Scheduling.LastInsuranceUpdate. Both give up early when Config.stopProcess is set, and both
 * report failure only when the returned text contains "error" in any letter case. The window width
 * is a static field, so a width widened by one GetInsurance call carries over into later calls in
 * the same process.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrameTia;
using System;
using System.Linq;

namespace DrameTia.Database.OpenDental
{
    /// <summary>
    /// Holds no instance state; its two methods share only the static window settings below and the
    /// clinic's office lookup.
    /// </summary>
    class Insurance
    {
        /// <summary>
        /// BETWEEN includes both bounds, so a window covers multiples + 1 plan numbers, e.g. 0
        /// through 100 is 101 values. The field is static and is only ever doubled, so after a run
        /// with empty windows the next call, for any clinic, starts with the wider step.
        /// </summary>
        public static int multiples = 100; //increase by multiples if no result
        /// <summary>
        /// The loop stops once the window start passes this value. Only the start is bounded, so
        /// the last window can reach above it by up to the current step.
        /// </summary>
        public static int MaxValue = 100000;
        /// <summary>
        /// Full scan of every plan in plan-number order for one clinic. Returns false as soon as
        /// one window's result contains "error", which skips the windows after it. Returns true
        /// when the scan passes MaxValue or when a stop is requested.
        /// </summary>
        public static bool GetInsurance(bool initialSync = false, int CurrentClinic = 1)
        {
            // The office is looked up once, and the same office.id goes to every window's query.
            var office = Settings.Office.GetOffice(CurrentClinic);
            int startNum = 0;

            // With the step fixed at 100 and every window returning rows, windows start at 0, 100,
            // ..., 100000. That is 1001 queries before startNum reaches 100100 and the loop ends.
            while(startNum <= MaxValue)
            {
                // Checked at the top of each pass, so a stop takes effect between windows, never
                // during one. It returns true, so a stopped scan looks the same to the caller as a
                // finished one.
                if(Config.stopProcess)
                {
                    return true;
                }
                

                // The same window bounds appear in the benefit subqueries and on insplan, so
                // benefits are aggregated only for the plans in this window. group_concat_max_len
                // is raised so MySQL does not cut a plan's joined benefit text. Benefit objects
                // here are assembled with CONCAT_WS, so a NULL field gives an empty value and a
                // description's quotes and backslashes are escaped. Zero dates (0001-01-01) are sent as
                // NULL. A plan counts as family when any of its benefits has CoverageLevel 2.
                var value = DataConnection.ExecuteQuery(
                    $@"SET group_concat_max_len = 4294967295;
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
				                    '{{""FromCode"":""',FromCode,
				                    '"",""ToCode"":""',ToCode,
				                    '"",""Percent"":""',Percent,
				                    '"",""PlanBenefitLimit"":""',Amount,
				                    '"",""CatDescription"":""',REPLACE(REPLACE(Description, '\\', '\\\\'), '""', '\\""'),
				                    '"",""BenefitType"":""', BenefitType,
				                    '"",""benefit_time_period"":""', benefit_time_period,
				                    '"",""benefit_coverage_level"":""', benefit_coverage_level,
				                    '"",""Quantity"":""',Quantity,
				                    '"",""QuantityQualifier"":""',QuantityQualifier,
                                    '""}}'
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
                            AND b.plannum BETWEEN {startNum} AND {startNum + multiples}

		                    )AS results
	                    ) AS details
                            WHERE plannum BETWEEN {startNum} AND {startNum + multiples}

	                    GROUP BY plannum
                    ) AS plan_benefits ON plan_benefits.plannum = iplan.PlanNum
                    LEFT JOIN carrier AS carrier ON carrier.CarrierNum = iplan.carriernum
                    WHERE iplan.plannum BETWEEN {startNum} AND {startNum + multiples}",

                    SyncSettings.GarleVan.PageSize, "Insurance" + CurrentClinic.ToString(), "/api/opendental/insurance", false, true, 0,null, office.id);

                // The advance uses the step the window was read with. For example, if the 0–100
                // window is empty, the next window starts at 100 and spans 200.
                startNum = startNum + multiples;

                // This is an exact string match, and it runs after startNum has already advanced,
                // so the wider step applies from the next window on. Tracing from 0 with a step of
                // 100: window 0–100 is empty, so the step becomes 200 and the next window is
                // 100–300. If that is empty too, the step becomes 400 and the next window is
                // 300–700. The step never shrinks when rows come back.
                if(value == "No Results")
                {
                    multiples = multiples * 2;
                }

               // Lower-casing first makes "Error", "ERROR" and "error" all match. The test runs
               // after the step update, so a "No Results" value never reaches it, because that
               // text holds no "error".
               if (value.ToLower().Contains("error"))
                {
                    // Returns at once, without reading the remaining higher plan numbers.
                    return false;
                }
            }

           
            // Reached only after startNum has passed MaxValue without an error.
            return true;
        }

        /// <summary>
        /// Incremental pass: a single query with no plan-number window, limited to plans whose
        /// SecDateTEdit is later than Scheduling.LastInsuranceUpdate. Because nothing is paged,
        /// every matching plan goes in one result. Returns false only on an "error" result.
        /// </summary>
        public static bool UpdateInsurance(bool initialSync = false, int CurrentClinic = 1)
        {
            // Same office lookup as GetInsurance, so both methods tag their results with the same
            // office.id for a given clinic.
            var office = Settings.Office.GetOffice(CurrentClinic);
            // There is one query, so this is the only point where a stop request is honoured. A
            // stop reports true, as in GetInsurance.
            if (Config.stopProcess)
            {
                return true;
            }


            // The benefit subquery here runs over the whole benefit table rather than a window.
            // Each benefit becomes a JSON_OBJECT, so the server does the quoting and escaping
            // itself and a NULL field becomes JSON null instead of an empty value. GROUP_CONCAT
            // joins a plan's objects with its default comma separator. A benefit with CodeNum > 0
            // uses its procedure code as both FromCode and ToCode; otherwise the range comes from
            // covspan. Hidden categories are dropped, benefits with no category are kept, and a
            // MonetaryAmt of zero or less is sent as ''. A plan with no kept benefits still
            // appears, with NULL benefits, through the LEFT JOIN. The cutoff is turned into text
            // and any single quote is doubled, so it stays one SQL string literal.
            var value = DataConnection.ExecuteQuery(
                $@"SET group_concat_max_len = 4294967295;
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
                    WHERE iplan.SecDateTEdit > '{(Scheduling.LastInsuranceUpdate + "").Replace("'", "''")}'",

                SyncSettings.GarleVan.PageSize, "Insurance" + CurrentClinic.ToString(), "/api/opendental/insurance", false, true, 0, null, office.id);

            // Same case-insensitive test as in GetInsurance. A "No Results" value is treated as
            // success here, since no window exists to widen.
            if (value.ToLower().Contains("error"))
            {
                return false;
            }


            // True covers both a query that returned rows and one that found no edited plans.
            return true;
        }
    }
}
