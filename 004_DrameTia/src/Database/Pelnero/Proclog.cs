/*
 * Sends one large procedure-log SELECT, in slices by guarantor id, through
 * PelneroDB.ExecuteAndPostQuery with the configured page size, the name "procedures" and the path
 * "/api/pelnero/proclog". The SELECT joins ADMIN.fullproclog to a per-guarantor reference date, to
 * procedure codes and to insurance coverage rates. GetProclog covers all matching rows in 1000-id
 * windows. UpdateProclog keeps only rows modified after Scheduling.LastUpdate, uses 10000-id
 * windows and reports an "Error" result. Both read Config.stopProcess and proclogstatus before
 * each window, so a change to either takes effect at the next window, not mid-query.
 */
using System;
using System.Data.Odbc;
using System.Net.NetworkInformation;
using DrameTia.Settings;

namespace DrameTia.Database.Pelnero
{
    /// <summary>
    /// All members are static, so proclogstatus is one value shared by every caller in the process.
    /// </summary>
    class Proclog
    {
        /// <summary>
        /// When false, both loops still run and check the stop flag but send no query, and both
        /// methods return true. Nothing in this file changes it.
        /// </summary>
        public static bool proclogstatus = true;
        /// <summary>
        /// Returns true on every path, both when stopped and when done. The string returned by each
        /// ExecuteAndPostQuery call is discarded, so a failing window neither stops the later
        /// windows nor changes the result.
        /// </summary>
        public static Boolean GetProclog(Boolean initialSync = false, int CurrentClinic = 1)
        {

            // Walks guarantor ids in windows of 1000; the last one, from 29000, has no upper bound,
            // so higher ids are queried too. Both bounds are inclusive, so an id that is a
            // multiple of 1000 (for example 1000) falls in two windows and is posted twice.
            for (int i = 0; i < 30000; i = i + 1000)
            {
                // Checked before each window, so a stop lands between windows. Windows already
                // sent stay sent, and true is still returned.
                if (Config.stopProcess)
                { return true; }
                var start = DateTime.Now;
                start = start.AddMonths(-36);
                string startDateStr = start.ToString("yyyy-MM-dd HH:mm:ss");
                if (!initialSync)
                {
                    var LastUpdate = Scheduling.LastUpdate;

                }
                // Read again for every window rather than once before the loop.
                if (proclogstatus)
                {
                    // The mindate subquery takes, for each guarantor, the latest procdate among
                    // rows with chartstatus 90 and proclogclass 0, under the name min_date. The
                    // WHERE clause keeps rows with chartstatus 102 or 90 that are dated after that
                    // value, have amt above zero, and belong to a guarantor whose min_date is
                    // later than the fixed literal. A guarantor with no such row gets a NULL
                    // min_date, so its comparisons fail and none of its rows are returned.
                    // claimpaid is PAID when either insurer paid anything, PENDING when both paid
                    // zero and claimid is above zero, and empty otherwise.
                    PelneroDB.ExecuteAndPostQuery(@"SELECT DISTINCT
                                                                patid,
                                                                f.guarid,
                                                                procid,
                                                                proccodeid,
                                                                chartstatus,
                                                                To_char(procdate, 'YYYY-MM-DD') as procdate,
                                                                proclogclass,
                                                                provid,
                                                                amt,
                                                                f.claimid,
                                                                amtpriminspaid,
                                                                amtsecinspaid,
                                                                amtpreauth,
                                                                To_char(mindate.min_date, 'YYYY-MM-DD') as mindate,
                                                                CASE
                                                                  WHEN ( amtpriminspaid > 0 OR amtsecinspaid > 0 ) THEN 'PAID'
                                                                  WHEN ( amtpriminspaid = 0   AND amtsecinspaid = 0 AND claimid > 0) THEN 'PENDING'
                                                                  ELSE ''
                                                                END AS claimpaid,
                                                                adacode,
                                                                rr1.percentpay as primary_percent_pay,
                                                                rr2.percentpay as secondary_percent_pay,
                                                                plan_renew_month,
                                                                plan2_renew_month,
                                                                (amt * (rr1.percentpay /100))  as projected_insurance_portion,
                                                                (amt -(amt * (rr1.percentpay /100))) as projected_patient_portion,
                                                                (amt * (rr2.percentpay /100))  as projected_insurance_portion2,
                                                                (amt -(amt * (rr2.percentpay /100))) as projected_patient_portion2

                                                                FROM   ADMIN.fullproclog as f
                                                                            left join (SELECT DISTINCT
                                                                                            guarid,
                                                                                            Max(procdate) AS min_date
                                                                                        FROM   ADMIN.fullproclog
                                                                                        WHERE  chartstatus = 90 AND proclogclass = 0
                                                                                        GROUP  BY guarid)
                                                                               AS mindate ON mindate.guarid = f.guarid

                                                                         LEFT join (SELECT proccodeid                AS linkid,
                                                                                           Replace(adacode, 'D', '') AS adacode
                                                               FROM   admin.v_proccodes)
                                                                            AS codes ON codes.linkid = f.proccodeid
                                                                         LEFT join (SELECT DISTINCT guarid,
                                                                                           MAX(c1.instableid) as instableid,
                                                                                           MAX(c2.instableid) AS instableid2 ,
                                                                                           c1.renewmon as plan_renew_month,
                                                                                           c2.renewmon as plan2_renew_month
                                                                           FROM   admin.patient AS p
                                                                                  left join admin.insured AS ins1
                                                                                         ON ins1.insuredid = p.priminsuredid
                                                                                  left join admin.insured AS ins2
                                                                                         ON ins2.insuredid = p.secinsuredid
                                                                                  left join admin.inscarrier AS c1
                                                                                         ON c1.insid = ins1.insplanid
                                                                                  left join admin.inscarrier AS c2
                                                                                         ON c2.insid = ins2.insplanid
                                                                                         GROUP BY guarid, c1.renewmon,  c2.renewmon)
                                                                              AS ip ON ip.guarid = f.guarid
                                                                        LEFT join (SELECT DISTINCT instabid,
                                                                                           Replace(begproc, 'D', '') AS fromcode,
                                                                                           Replace(endproc, 'D', '') AS tocode,
                                                                                           percentpay
                                                                                           FROM   admin.instab2)
                                                                             AS rr1 ON rr1.instabid = ip.instableid
                                                                                AND adacode BETWEEN rr1.fromcode AND rr1.tocode
                                                                        LEFT join (SELECT DISTINCT instabid,
                                                                                           Replace(begproc, 'D', '') AS fromcode,
                                                                                           Replace(endproc, 'D', '') AS tocode,
                                                                                           percentpay
                                                                                           FROM   admin.instab2)
                                                                             AS rr2 ON rr2.instabid = ip.instableid2
                                                                                AND adacode BETWEEN rr2.fromcode AND rr2.tocode
                                                            WHERE  (chartstatus = 102 OR chartstatus = 90)
                                                            AND procdate > min_date
                                                            AND min_date > '01/01/2010'
                                                            AND amt >0
                                                            AND f.guarid >= " + i + " AND f.guarid <= " + (i + 1000 < 30000 ? i + 1000 : int.MaxValue), SyncSettings.GarleVan.PageSize, "procedures", "/api/pelnero/proclog");
                }
                
            }
            // Reached after the guarantor-id windows up to the final, unbounded one have been
            // walked.
            return true;
        }

        /// <summary>
        /// Incremental version of GetProclog with the same SELECT. It uses wider windows, drops the
        /// fixed-date check on min_date, and adds a filter on automodifiedtimestamp. It returns
        /// false as soon as one window's call returns "Error". Windows sent before that failure
        /// stay sent, and later windows are skipped.
        /// </summary>
        public static bool UpdateProclog()
        {
            // Windows are inclusive at both ends, so ids 10000 and 20000 would each fall in two
            // windows; the last one, from 20000, has no upper bound.
            for (int i = 0; i < 30000; i = i + 10000)
            {
                // Stopping between windows returns true, so a stopped run looks the same to the
                // caller as a finished one.
                if (Config.stopProcess)
                { return true; }
                // When the flag is false no query runs and no "Error" can arise, so the method
                // returns true.
                if (proclogstatus)
                {
                    // Here the adacode and the instab2 begproc and endproc bounds all have 'D'
                    // removed, so 'D1110' becomes '1110' before the BETWEEN range test. rr1 uses
                    // the guarantor's largest primary-carrier instableid and rr2 the largest
                    // secondary one. The projected insurance portion is amt times percentpay over
                    // 100, and the patient portion is amt minus that amount, so together they
                    // equal amt. With no matching rate row, percentpay is NULL and both
                    // projections are NULL. Single quotes in LastUpdate are doubled, so "O'x"
                    // becomes "O''x", and a null LastUpdate is sent as an empty string.
                    if (PelneroDB.ExecuteAndPostQuery(@"SELECT DISTINCT
                                                                patid,
                                                                f.guarid,
                                                                procid,
                                                                proccodeid,
                                                                chartstatus,
                                                                To_char(procdate, 'YYYY-MM-DD') as procdate,
                                                                proclogclass,
                                                                provid,
                                                                amt,
                                                                f.claimid,
                                                                amtpriminspaid,
                                                                amtsecinspaid,
                                                                amtpreauth,
                                                                To_char(mindate.min_date, 'YYYY-MM-DD') as mindate,
                                                                CASE
                                                                  WHEN ( amtpriminspaid > 0 OR amtsecinspaid > 0 ) THEN 'PAID'
                                                                  WHEN ( amtpriminspaid = 0   AND amtsecinspaid = 0 AND claimid > 0) THEN 'PENDING'
                                                                  ELSE ''
                                                                END AS claimpaid,
                                                                adacode,
                                                                rr1.percentpay as primary_percent_pay,
                                                                rr2.percentpay as secondary_percent_pay,
                                                                plan_renew_month,
                                                                plan2_renew_month,
                                                                (amt * (rr1.percentpay /100))  as projected_insurance_portion,
                                                                (amt -(amt * (rr1.percentpay /100))) as projected_patient_portion,
                                                                (amt * (rr2.percentpay /100))  as projected_insurance_portion2,
                                                                (amt -(amt * (rr2.percentpay /100))) as projected_patient_portion2

                                                                FROM   ADMIN.fullproclog as f
                                                                            left join (SELECT DISTINCT
                                                                                            guarid,
                                                                                            Max(procdate) AS min_date
                                                                                        FROM   ADMIN.fullproclog
                                                                                        WHERE  chartstatus = 90 AND proclogclass = 0
                                                                                        GROUP  BY guarid)
                                                                               AS mindate ON mindate.guarid = f.guarid

                                                                         LEFT join (SELECT proccodeid                AS linkid,
                                                                                           Replace(adacode, 'D', '') AS adacode
                                                               FROM   admin.v_proccodes)
                                                                            AS codes ON codes.linkid = f.proccodeid
                                                                         LEFT join (SELECT DISTINCT guarid,
                                                                                           MAX(c1.instableid) as instableid,
                                                                                           MAX(c2.instableid) AS instableid2 ,
                                                                                           c1.renewmon as plan_renew_month,
                                                                                           c2.renewmon as plan2_renew_month
                                                                           FROM   admin.patient AS p
                                                                                  left join admin.insured AS ins1
                                                                                         ON ins1.insuredid = p.priminsuredid
                                                                                  left join admin.insured AS ins2
                                                                                         ON ins2.insuredid = p.secinsuredid
                                                                                  left join admin.inscarrier AS c1
                                                                                         ON c1.insid = ins1.insplanid
                                                                                  left join admin.inscarrier AS c2
                                                                                         ON c2.insid = ins2.insplanid
                                                                                         GROUP BY guarid, c1.renewmon,  c2.renewmon)
                                                                              AS ip ON ip.guarid = f.guarid
                                                                        LEFT join (SELECT DISTINCT instabid,
                                                                                           Replace(begproc, 'D', '') AS fromcode,
                                                                                           Replace(endproc, 'D', '') AS tocode,
                                                                                           percentpay
                                                                                           FROM   admin.instab2)
                                                                             AS rr1 ON rr1.instabid = ip.instableid
                                                                                AND adacode BETWEEN rr1.fromcode AND rr1.tocode
                                                                        LEFT join (SELECT DISTINCT instabid,
                                                                                           Replace(begproc, 'D', '') AS fromcode,
                                                                                           Replace(endproc, 'D', '') AS tocode,
                                                                                           percentpay
                                                                                           FROM   admin.instab2)
                                                                             AS rr2 ON rr2.instabid = ip.instableid2
                                                                                AND adacode BETWEEN rr2.fromcode AND rr2.tocode
                                                            WHERE  (chartstatus = 102 OR chartstatus = 90)
                                                            AND procdate > min_date
                                                            AND amt >0
                                                            AND f.guarid >= " + i + " AND f.guarid <= " + (i + 10000 < 30000 ? i + 10000 : int.MaxValue) + @"
                                                            AND automodifiedtimestamp > '" + (Scheduling.LastUpdate ?? "").Replace("'", "''") + "'", SyncSettings.GarleVan.PageSize, "procedures", "/api/pelnero/proclog") == "Error")
                    {
                        // Compares against the literal string "Error" returned by
                        // ExecuteAndPostQuery. Any other return value counts as success.
                        return false;
                    }
                }
            }
            // Reached only when every window that ran returned something other than "Error".
            return true;
        }

    }
}
