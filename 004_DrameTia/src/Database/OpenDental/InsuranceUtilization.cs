/*
 * Builds one insurance utilization row for each OpenDental patient with a primary plan (patplan
 * ordinal 1) or a secondary plan (ordinal 2). Each row joins carrier, plan type, benefit maxima
 * and this year's and last year's claim payments. The SQL goes to DataConnection.ExecuteQuery
 * together with the shared SyncSettings.GarleVan.PageSize, the sync name and the endpoint. Both
 * entry points read Config.stopProcess first, and the incremental one also reads
 * Scheduling.LastInsuranceUpdate as it stands when the call runs. The two SQL texts differ only in
 * the timestamp filter and the key aliases, so a column added to one must be added to the other
 * for full and update rows to carry the same fields.
 */
using System;

namespace DrameTia.Database.OpenDental
{
    /// <summary>
    /// Builds the insurance utilization rows for each patient who has a primary or secondary plan
    /// and pushes them to the cloud endpoint in pages. There are two entry points: a full pass and
    /// a pass limited to patients changed since the last recorded update. Both send the same
    /// logical data to the same endpoint under the same sync name.
    /// </summary>
    class InsuranceUtilization
    {
        /// <summary>
        /// Full sync that sends every patient with at least one plan. It returns false only when
        /// the result of the paged send contains the word "error", in any letter case, and true in
        /// every other case. It also returns true when a stop has been requested, so a stop is
        /// never reported as a failure. The initialSync and CurrentClinic arguments do not change
        /// what this method does.
        /// </summary>
        public static bool GetInsuranceUtilization(bool initialSync = false, int CurrentClinic = 1)
        {
            // A requested stop is checked once, before the query. A stop requested while the query
            // runs or pages are sending is not seen here.
            if (Config.stopProcess)
            {
                // Returning true lets the caller treat a stopped run as finished rather than
                // failed.
                return true;
            }

            // count_members counts the patients who share a guarantor. The divorced flag joins
            // only onto the guarantor's own row, and only when that row has Position 4. In a
            // four-member family, that guarantor gets covered_family_members 3 while the other
            // members keep 4. A plan is 'Family' when any of its benefit rows has CoverageLevel 2.
            // With a plan_max_benefit of 1500, that guarantor's total family value is 3 × 1500 =
            // 4500. Payments sum inspayamt on claimtype 'p' claims per patient and plan by
            // calendar year, rounded to two places. Benefits with covcatnum 11 feed only the
            // preventative columns.
            if (DataConnection.ExecuteQuery(@"SELECT patients.patnum AS patient_reference_id,
                        patients.guarantor AS reference_guarantor_id,
                        patients.covered_family_members,
                        patients.divorced_dependants,
                        p_plannum AS primary_insurance_plan,
                        p_plan.CarrierName as primary_carrier_name,
                        p_plan.ElectID as primary_electronic_id,
                        p_plan.groupname as primary_group_name,
                        p_plan.groupnum as primary_group_number,
                        p_plan.plan_renew_month as primary_renew_month,
                        p_plan.family_plan as primary_family_plan,
                        p_plan.feesched as primary_fee_schedule,
                        p_plan.plannote as primary_plan_note,
                        p_plan.insurance_plan_type as primary_plan_type,
                        benefit.preventative_max_benefit as primary_prev_max_benefit,
                        benefit.preventative_max_percent as primary_prev_max_percent,
                        benefit.plan_max_benefit as primary_max_benefit,
                        benefit.plan_max_percent as primary_max_percent,
                        (SELECT round(sum(inspayamt), 2) FROM claim WHERE claim.patnum = patients.patnum AND claim.plannum = p_plannum AND year (dateservice) = year (now()) AND claimtype = 'p') as primary_payments,
                        (SELECT round(sum(inspayamt), 2) FROM claim WHERE claim.patnum = patients.patnum AND claim.plannum = p_plannum AND year (dateservice) = year ( date_sub(now(), INTERVAL 1 year) ) AND claimtype = 'p') as primary_last_year_payments,
                        CASE
                            WHEN p_plan.family_plan = 'Family'
                            THEN covered_family_members * benefit.plan_max_benefit
                            ELSE benefit.plan_max_benefit
                        END AS primary_total_family_value,
                        s_plannum AS secondary_insurance_plan,
                        s_plan.CarrierName as secondary_carrier_name,
                        s_plan.ElectID as secondary_electronic_id,
                        s_plan.groupname as secondary_group_name,
                        s_plan.groupnum as secondary_group_number,
                        s_plan.plan_renew_month as secondary_renew_month,
                        s_plan.family_plan as secondary_family_plan,
                        s_plan.feesched as secondary_fee_schedule,
                        s_plan.plannote as secondary_plan_note,
                        s_plan.insurance_plan_type as secondary_plan_type,
                        secondary_benefit.preventative_max_benefit as secondary_prev_max_benefit,
                        secondary_benefit.preventative_max_percent as secondary_prev_max_percent,
                        secondary_benefit.plan_max_benefit as secondary_max_benefit,
                        secondary_benefit.plan_max_percent as secondary_max_percent,
                        (SELECT round(sum(inspayamt), 2) FROM claim WHERE claim.patnum = patients.patnum AND claim.plannum = s_plannum AND year (dateservice) = year (now()) AND claimtype = 'p') as secondary_payments,
                        (SELECT round(sum(inspayamt), 2) FROM claim WHERE claim.patnum = patients.patnum AND claim.plannum = s_plannum AND year (dateservice) = year ( date_sub(now(), INTERVAL 1 year) ) AND claimtype = 'p') as secondary_last_year_payments,
                        CASE
                        WHEN s_plan.family_plan = 'Family'
                        THEN covered_family_members * secondary_benefit.plan_max_benefit
                        ELSE secondary_benefit.plan_max_benefit
                        END AS secondary_total_family_value

                    FROM(
                    SELECT
                    patnum, guarantor, d.divorced_dependants,
                    CASE WHEN d.divorced_dependants = 1  AND c.count_members > 1
                    THEN c.count_members -1
                    ELSE c.count_members
                    END AS covered_family_members, p_plannum, s_plannum

                    FROM   patient
                    LEFT JOIN (SELECT guarantor as c_guarantor, COUNT(patnum) as count_members from patient GROUP BY Guarantor) as c on c_guarantor = Guarantor
                    LEFT JOIN (SELECT guarantor as d_guarantor, 1 as divorced_dependants from patient  WHERE Position = 4 ) as d on d_guarantor = patient.Guarantor AND PatNum=d_guarantor

                    left join(SELECT patplan.patnum as p_patnum, patplan.inssubnum as p_inssubnum, p_plannum
									                    FROM   patplan
										                LEFT JOIN(SELECT inssubnum as p_inssubnum, plannum as p_plannum
																	                    FROM   inssub) AS subscriber
																	                    ON subscriber.p_inssubnum = patplan.inssubnum
									                LEFT JOIN(SELECT plannum, groupname, groupnum, feesched, plantype, monthrenew
																						                    FROM   insplan) AS PLAN
																	                    ON PLAN.plannum = subscriber.p_plannum
					                    WHERE  ordinal = 1) AS primaryplan
	                    ON patient.patnum = primaryplan.p_patnum
                    LEFT JOIN(SELECT patplan.patnum as s_patnum, patplan.inssubnum as s_inssubnum, s_plannum
									                    FROM   patplan
										                LEFT JOIN(SELECT inssubnum as s_inssubnum, plannum as s_plannum
																	                    FROM   inssub) AS subscriber
																	                    ON s_inssubnum = patplan.inssubnum
									                LEFT JOIN(SELECT plannum, groupname, groupnum, feesched, plantype, monthrenew
																						                    FROM   insplan) AS PLAN
																	                    ON PLAN.plannum = s_plannum
					                    WHERE  ordinal = 2) AS secondaryplan
	                    ON patient.patnum = secondaryplan.s_patnum
                    WHERE (p_plannum >0 OR s_plannum >0)
                    ) as patients

                    LEFT JOIN(
		                    SELECT DISTINCT
									                    iplan.plannum,
                         CarrierName,
                         ElectID,
									                    iplan.groupname,
									                    iplan.groupnum,
									                    iplan.MonthRenew as plan_renew_month,
									                    family_plan,
									                    iplan.feesched,
									                    iplan.plannote,
									                    CASE
														                    WHEN iplan.plantype = '' THEN 'Percentage'
														                    WHEN iplan.plantype = 'p' THEN 'PPO Percentage'
														                    WHEN iplan.plantype = 'f' THEN 'Flat Copay'
														                    WHEN iplan.plantype = 'c' THEN 'Capitation'
														                    ELSE 'Undefined'
									                    END                         AS insurance_plan_type
		                    FROM insplan AS iplan
									                    LEFT JOIN(
								                    SELECT b.plannum, family_plan
										                    FROM benefit as b
											                    LEFT JOIN (SELECT DISTINCT plannum, 'Family' as family_plan from benefit where CoverageLevel = 2) as pn on b.PlanNum = pn.PlanNum
											                    LEFT JOIN (SELECT CovCatNum, Description, IsHidden FROM covcat) AS benefit_cat ON benefit_cat.covcatnum = b.covcatnum
											                    LEFT JOIN (SELECT CovCatNum, FromCode, ToCode FROM covspan) AS benefit_codes ON benefit_codes.covcatnum = b.covcatnum
											                    LEFT JOIN procedurecode AS pcodes ON pcodes.CodeNum = b.codenum
										                    WHERE (IsHidden != 1 OR IsHidden IS NULL)

		                    ) AS plan_benefits ON plan_benefits.plannum = iplan.PlanNum
		                    LEFT JOIN carrier AS carrier ON carrier.CarrierNum = iplan.carriernum
                    )
                    AS p_plan on p_plan.plannum = patients.p_plannum

                    LEFT JOIN(
		                    SELECT DISTINCT
									                    iplan.plannum,
                         CarrierName,
                         ElectID,
									                    iplan.groupname,
									                    iplan.groupnum,
									                    iplan.MonthRenew as plan_renew_month,
									                    family_plan,
									                    iplan.feesched,
									                    iplan.plannote,
									                    CASE
														                    WHEN iplan.plantype = '' THEN 'Percentage'
														                    WHEN iplan.plantype = 'p' THEN 'PPO Percentage'
														                    WHEN iplan.plantype = 'f' THEN 'Flat Copay'
														                    WHEN iplan.plantype = 'c' THEN 'Capitation'
														                    ELSE 'Undefined'
									                    END                         AS insurance_plan_type
		                    FROM insplan AS iplan
									                    LEFT JOIN(
								                    SELECT b.plannum, family_plan
										                    FROM benefit as b
											                    LEFT JOIN (SELECT DISTINCT plannum, 'Family' as family_plan from benefit where CoverageLevel = 2) as pn on b.PlanNum = pn.PlanNum
											                    LEFT JOIN (SELECT CovCatNum, Description, IsHidden FROM covcat) AS benefit_cat ON benefit_cat.covcatnum = b.covcatnum
											                    LEFT JOIN (SELECT CovCatNum, FromCode, ToCode FROM covspan) AS benefit_codes ON benefit_codes.covcatnum = b.covcatnum
											                    LEFT JOIN procedurecode AS pcodes ON pcodes.CodeNum = b.codenum
										                    WHERE (IsHidden != 1 OR IsHidden IS NULL)

		                    ) AS plan_benefits ON plan_benefits.plannum = iplan.PlanNum
		                    LEFT JOIN carrier AS carrier ON carrier.CarrierNum = iplan.carriernum
                    )
                    AS s_plan on s_plan.plannum = patients.s_plannum

                    LEFT JOIN
                    (
                            SELECT    covcatnum,
																    benefit.plannum,
																    prev.prev_max    AS preventative_max_benefit,
																    prev_max_percent AS preventative_max_percent,
																    max(monetaryamt) AS plan_max_benefit,
																    max(percent)     AS plan_max_percent,
																    coveragelevel
                            FROM      benefit
                            LEFT JOIN
																    (
																										        SELECT   benefitnum,
																																            plannum,
																																            max(percent)     AS prev_max_percent,
																																            max(monetaryamt) AS prev_max
																										        FROM     benefit
																										        WHERE    covcatnum = 11
																										        GROUP BY plannum ) AS prev
                            ON        prev.plannum = benefit.plannum
                            WHERE     benefit.covcatnum != 11
                            GROUP BY  plannum ) AS benefit
                    ON        benefit.plannum = p_plan.plannum

                    LEFT JOIN
                    (
                            SELECT    covcatnum,
																    benefit.plannum,
																    prev.prev_max    AS preventative_max_benefit,
																    prev_max_percent AS preventative_max_percent,
																    max(monetaryamt) AS plan_max_benefit,
																    max(percent)     AS plan_max_percent,
																    coveragelevel
                            FROM      benefit
                            LEFT JOIN
																    (
																										        SELECT   benefitnum,
																																            plannum,
																																            max(percent)     AS prev_max_percent,
																																            max(monetaryamt) AS prev_max
																										        FROM     benefit
																										        WHERE    covcatnum = 11
																										        GROUP BY plannum ) AS prev
                            ON        prev.plannum = benefit.plannum
                            WHERE     benefit.covcatnum != 11
                            GROUP BY  plannum ) AS secondary_benefit
                    ON        secondary_benefit.plannum = s_plan.plannum", SyncSettings.GarleVan.PageSize, "InsuranceUtilization", "/api/opendental/insurance_utilization", false, true).ToLower().Contains("error"))
            {
                // The send result is only tested for the text "error", so any response containing
                // that word, even inside data, counts as a failure.
                return false;
            }

            // Reached when the paged send returned text without "error".
            return true;
        }

        /// <summary>
        /// Incremental sync that sends only rows whose patient DateTStamp is strictly later than
        /// Scheduling.LastInsuranceUpdate. The result and stop handling match the full sync.
        /// Several key columns use different aliases here: patnum, guarantor_reference_id,
        /// insurance_plan_primary and insurance_plan_secondary. In the full sync they are
        /// patient_reference_id, reference_guarantor_id, primary_insurance_plan and
        /// secondary_insurance_plan. Renaming any of them changes the fields the endpoint receives
        /// for updates.
        /// </summary>
        public static bool UpdateInsuranceUtilization(bool initialSync = false, int CurrentClinic = 1)
        {
            // As in the full sync, the stop flag is read only before the query starts.
            if (Config.stopProcess)
            {
                // A stopped update reports success, so the caller does not treat it as an error.
                return true;
            }

            // The query matches the full sync except that the inner select also returns
            // DateTStamp, which the outer WHERE needs for filtering. Only the patient row's
            // timestamp is compared. A change to a plan, benefit or claim alone does not bring a
            // patient into this pass. The comparison is strictly greater than, so a row stamped
            // exactly at the last update time is skipped. The last update value is turned into
            // text and spliced into a quoted literal. Backslashes and single quotes are doubled
            // first, so the value cannot end the literal early. If LastInsuranceUpdate is null,
            // the concatenation gives an empty string, not an exception. The comparison against
            // the text also depends on that value's string format matching what the database can
            // compare with DateTStamp.
            if (DataConnection.ExecuteQuery(@"SELECT patients.patnum,
                        patients.guarantor AS guarantor_reference_id,
                        patients.covered_family_members,
                        patients.divorced_dependants,
                        p_plannum AS insurance_plan_primary,
                        p_plan.CarrierName as primary_carrier_name,
                        p_plan.ElectID as primary_electronic_id,
                        p_plan.groupname as primary_group_name,
                        p_plan.groupnum as primary_group_number,
                        p_plan.plan_renew_month as primary_renew_month,
                        p_plan.family_plan as primary_family_plan,
                        p_plan.feesched as primary_fee_schedule,
                        p_plan.plannote as primary_plan_note,
                        p_plan.insurance_plan_type as primary_plan_type,
                        benefit.preventative_max_benefit as primary_prev_max_benefit,
                        benefit.preventative_max_percent as primary_prev_max_percent,
                        benefit.plan_max_benefit as primary_max_benefit,
                        benefit.plan_max_percent as primary_max_percent,
                        (SELECT round(sum(inspayamt), 2) FROM claim WHERE claim.patnum = patients.patnum AND claim.plannum = p_plannum AND year (dateservice) = year (now()) AND claimtype = 'p') as primary_payments,
                        (SELECT round(sum(inspayamt), 2) FROM claim WHERE claim.patnum = patients.patnum AND claim.plannum = p_plannum AND year (dateservice) = year ( date_sub(now(), INTERVAL 1 year) ) AND claimtype = 'p') as primary_last_year_payments,
                        CASE
                            WHEN p_plan.family_plan = 'Family'
                            THEN covered_family_members * benefit.plan_max_benefit
                            ELSE benefit.plan_max_benefit
                        END AS primary_total_family_value,
                        s_plannum AS insurance_plan_secondary,
                        s_plan.CarrierName as secondary_carrier_name,
                        s_plan.ElectID as secondary_electronic_id,
                        s_plan.groupname as secondary_group_name,
                        s_plan.groupnum as secondary_group_number,
                        s_plan.plan_renew_month as secondary_renew_month,
                        s_plan.family_plan as secondary_family_plan,
                        s_plan.feesched as secondary_fee_schedule,
                        s_plan.plannote as secondary_plan_note,
                        s_plan.insurance_plan_type as secondary_plan_type,
                        secondary_benefit.preventative_max_benefit as secondary_prev_max_benefit,
                        secondary_benefit.preventative_max_percent as secondary_prev_max_percent,
                        secondary_benefit.plan_max_benefit as secondary_max_benefit,
                        secondary_benefit.plan_max_percent as secondary_max_percent,
                        (SELECT round(sum(inspayamt), 2) FROM claim WHERE claim.patnum = patients.patnum AND claim.plannum = s_plannum AND year (dateservice) = year (now()) AND claimtype = 'p') as secondary_payments,
                        (SELECT round(sum(inspayamt), 2) FROM claim WHERE claim.patnum = patients.patnum AND claim.plannum = s_plannum AND year (dateservice) = year ( date_sub(now(), INTERVAL 1 year) ) AND claimtype = 'p') as secondary_last_year_payments,
                        CASE
                            WHEN s_plan.family_plan = 'Family'
                            THEN covered_family_members * secondary_benefit.plan_max_benefit
                            ELSE secondary_benefit.plan_max_benefit
                        END AS secondary_total_family_value

                        FROM(
                        SELECT
                        patnum, guarantor, d.divorced_dependants,
                        CASE WHEN d.divorced_dependants = 1 AND c.count_members > 1
                        THEN c.count_members -1
                        ELSE c.count_members
                        END AS covered_family_members, p_plannum, s_plannum,
                        DateTStamp

                        FROM   patient
                        LEFT JOIN (SELECT guarantor as c_guarantor, COUNT(patnum) as count_members from patient GROUP BY Guarantor) as c on c_guarantor = Guarantor
                        LEFT JOIN (SELECT guarantor as d_guarantor, 1 as divorced_dependants from patient  WHERE Position = 4 ) as d on d_guarantor = patient.Guarantor AND PatNum=d_guarantor

                        left join(SELECT patplan.patnum as p_patnum, patplan.inssubnum as p_inssubnum, p_plannum
                                FROM   patplan
		                                LEFT JOIN(SELECT inssubnum as p_inssubnum, plannum as p_plannum
																	                                FROM   inssub) AS subscriber
																	                                ON subscriber.p_inssubnum = patplan.inssubnum
		                                LEFT JOIN(SELECT plannum, groupname, groupnum, feesched, plantype, monthrenew
																						                                FROM   insplan) AS PLAN
																	                                ON PLAN.plannum = subscriber.p_plannum
                                WHERE  ordinal = 1) AS primaryplan
                                ON patient.patnum = primaryplan.p_patnum
                        LEFT JOIN(SELECT patplan.patnum as s_patnum, patplan.inssubnum as s_inssubnum, s_plannum
                                FROM   patplan
                                LEFT JOIN(SELECT inssubnum as s_inssubnum, plannum as s_plannum
																	                                FROM   inssub) AS subscriber
																	                                ON s_inssubnum = patplan.inssubnum
                                LEFT JOIN(SELECT plannum, groupname, groupnum, feesched, plantype, monthrenew
																						                                FROM   insplan) AS PLAN
																	                                ON PLAN.plannum = s_plannum
                                WHERE  ordinal = 2) AS secondaryplan
                                ON patient.patnum = secondaryplan.s_patnum
                        WHERE (p_plannum >0 OR s_plannum >0)
                        ) as patients

                        LEFT JOIN(
		                        SELECT DISTINCT
									                        iplan.plannum,
                             CarrierName,
                             ElectID,
									                        iplan.groupname,
									                        iplan.groupnum,
									                        iplan.MonthRenew as plan_renew_month,
									                        family_plan,
									                        iplan.feesched,
									                        iplan.plannote,
									                        CASE
														                            WHEN iplan.plantype = '' THEN 'Percentage'
														                            WHEN iplan.plantype = 'p' THEN 'PPO Percentage'
														                            WHEN iplan.plantype = 'f' THEN 'Flat Copay'
														                            WHEN iplan.plantype = 'c' THEN 'Capitation'
														                            ELSE 'Undefined'
									                        END                         AS insurance_plan_type
		                        FROM insplan AS iplan
									                        LEFT JOIN(
								                        SELECT b.plannum, family_plan
										                        FROM benefit as b
											                        LEFT JOIN (SELECT DISTINCT plannum, 'Family' as family_plan from benefit where CoverageLevel = 2) as pn on b.PlanNum = pn.PlanNum
											                        LEFT JOIN (SELECT CovCatNum, Description, IsHidden FROM covcat) AS benefit_cat ON benefit_cat.covcatnum = b.covcatnum
											                        LEFT JOIN (SELECT CovCatNum, FromCode, ToCode FROM covspan) AS benefit_codes ON benefit_codes.covcatnum = b.covcatnum
											                        LEFT JOIN procedurecode AS pcodes ON pcodes.CodeNum = b.codenum
										                        WHERE (IsHidden != 1 OR IsHidden IS NULL)

		                        ) AS plan_benefits ON plan_benefits.plannum = iplan.PlanNum
		                        LEFT JOIN carrier AS carrier ON carrier.CarrierNum = iplan.carriernum
                        )
                        AS p_plan on p_plan.plannum = patients.p_plannum

                        LEFT JOIN(
		                        SELECT DISTINCT
									                        iplan.plannum,
                             CarrierName,
                             ElectID,
									                        iplan.groupname,
									                        iplan.groupnum,
									                        iplan.MonthRenew as plan_renew_month,
									                        family_plan,
									                        iplan.feesched,
									                        iplan.plannote,
									                        CASE
														                            WHEN iplan.plantype = '' THEN 'Percentage'
														                            WHEN iplan.plantype = 'p' THEN 'PPO Percentage'
														                            WHEN iplan.plantype = 'f' THEN 'Flat Copay'
														                            WHEN iplan.plantype = 'c' THEN 'Capitation'
														                            ELSE 'Undefined'
									                        END                         AS insurance_plan_type
		                        FROM insplan AS iplan
									                        LEFT JOIN(
								                        SELECT b.plannum, family_plan
										                        FROM benefit as b
											                        LEFT JOIN (SELECT DISTINCT plannum, 'Family' as family_plan from benefit where CoverageLevel = 2) as pn on b.PlanNum = pn.PlanNum
											                        LEFT JOIN (SELECT CovCatNum, Description, IsHidden FROM covcat) AS benefit_cat ON benefit_cat.covcatnum = b.covcatnum
											                        LEFT JOIN (SELECT CovCatNum, FromCode, ToCode FROM covspan) AS benefit_codes ON benefit_codes.covcatnum = b.covcatnum
											                        LEFT JOIN procedurecode AS pcodes ON pcodes.CodeNum = b.codenum
										                        WHERE (IsHidden != 1 OR IsHidden IS NULL)

		                        ) AS plan_benefits ON plan_benefits.plannum = iplan.PlanNum
		                        LEFT JOIN carrier AS carrier ON carrier.CarrierNum = iplan.carriernum
                        )
                        AS s_plan on s_plan.plannum = patients.s_plannum

                        LEFT JOIN
                        (
                                    SELECT    covcatnum,
                                    benefit.plannum,
                                    prev.prev_max    AS preventative_max_benefit,
                                    prev_max_percent AS preventative_max_percent,
                                    max(monetaryamt) AS plan_max_benefit,
                                    max(percent)     AS plan_max_percent,
                                    coveragelevel
                                FROM      benefit
                                LEFT JOIN
                                        (
                                        SELECT   benefitnum,
                                                                    plannum,
                                                                    max(percent)     AS prev_max_percent,
                                                                    max(monetaryamt) AS prev_max
                                        FROM     benefit
                                        WHERE    covcatnum = 11
                                        GROUP BY plannum ) AS prev
                                ON        prev.plannum = benefit.plannum
                                WHERE     benefit.covcatnum != 11
                                GROUP BY  plannum ) AS benefit
                        ON        benefit.plannum = p_plan.plannum

                        LEFT JOIN
                        (
                                SELECT    covcatnum,
                                    benefit.plannum,
                                    prev.prev_max    AS preventative_max_benefit,
                                    prev_max_percent AS preventative_max_percent,
                                    max(monetaryamt) AS plan_max_benefit,
                                    max(percent)     AS plan_max_percent,
                                    coveragelevel
                                FROM      benefit
                                LEFT JOIN
                                    (
                                    SELECT   benefitnum,
                                            plannum,
                                            max(percent)     AS prev_max_percent,
                                            max(monetaryamt) AS prev_max
                                    FROM     benefit
                                    WHERE    covcatnum = 11
                                    GROUP BY plannum ) AS prev
                                ON        prev.plannum = benefit.plannum
                                WHERE     benefit.covcatnum != 11
                                GROUP BY  plannum ) AS secondary_benefit
                        ON        secondary_benefit.plannum = s_plan.plannum
                         WHERE DateTStamp > '" + (Scheduling.LastInsuranceUpdate + "").Replace("\\", "\\\\").Replace("'", "''") + "'", SyncSettings.GarleVan.PageSize, "InsuranceUtilization", "/api/opendental/insurance_utilization", false, true).ToLower().Contains("error"))
            {
                // Same rule as the full sync: any "error" text in the send result, in any letter
                // case, fails the update.
                return false;
            }

            // Reached when the send result has no "error" text, including when the filter matched
            // no rows.
            return true;
        }
    }
}
