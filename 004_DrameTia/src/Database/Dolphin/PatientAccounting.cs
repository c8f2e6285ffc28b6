/*
 * Computes a lifetime value and an amount due from the patient for each patient in the practice
 * database, using one SQL statement. That statement goes to DB.ExecuteQuery with the configured
 * page size, the label "PatientAccounting" and the patient accounting endpoint path. The clinic
 * number picks the office settings, and when Config.MultiClinic is set, the office's ReferenceId
 * limits the query to that location. A time stamp is taken before the query and is recorded
 * through SyncSuccess.Sync unless the call returns "Error". Config.stopProcess ends the run early
 * with a true result.
 */
using DrameTia.Jobs;
using System;

namespace DrameTia.Database.Dolphin
{
    class PatientAccounting
    {
        /// <summary>
        /// lifetime_value comes from a derived table that groups ledger rows by the last 12
        /// characters of the patient id; CONTRACT and INSURANCE amounts count and every other row
        /// adds 0. The inner join on that table drops patients with no ledger rows at all, and ids
        /// that share their last 12 characters are summed together.
        /// </summary>
        public static bool GetPatientAccounting(bool initialSync = false, int CurrentClinic = 1)
        {
            // GetOffice may return null, which the null-conditional access to ReferenceId below
            // allows for.
            Settings.Office officeSettings = Settings.Office.GetOffice(CurrentClinic);
            // Taken before the query runs, so the time later recorded by SyncSuccess.Sync precedes
            // the query rather than marking when it finished.
            string last = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A stop request returns true before any query runs, so callers see the same result as
            // a completed sync.
            if (Config.stopProcess)
            {
                return true;
            }

            // A null office or a null ReferenceId interpolates to an empty string. Each single
            // quote is then doubled so the value stays inside the quoted SQL literals: A'B becomes
            // A''B.
            string referenceId = $"{officeSettings?.ReferenceId}".Replace("'", "''");

            // amount_due_from_patient is A + B − (nine terms). A is the current balance of
            // 'Regular' payment plans with status A or H, and B is the remainder of uninsured
            // CHARGE and PAYMENT rows. The nine subtracted terms cover positive CONSTART amounts,
            // charges split by production and adjustment flags, unapplied minus applied payment
            // links with and without a transfer, adjustments except type 6, listed contract codes,
            // negative CONUNSTART amounts and LOCATION rows. ISNULL makes a missing term 0: A =
            // 500, B = 120 and terms = 300 give 320.00, and rounding turns 12.345 into 12.35.
            string error = DB.ExecuteQuery($@"SELECT RIGHT(TV.patid,12) as reference_id, RIGHT(TV.patid,12) as reference_guarantor_id, CAST(ROUND(lifetime_value,2) as numeric(36,2)) as lifetime_value,
                         CAST(ROUND((
                        (SELECT ISNULL(Sum(pppCurrentBalance),0)
                            FROM [DolphinPlatform].[dbo].[PatientPaymentPlans] INNER JOIN [DolphinPlatform].[dbo].[Patients]
                            ON [DolphinPlatform].[dbo].[PatientPaymentPlans].patID = [DolphinPlatform].[dbo].[Patients].patID
                            WHERE csCode IN('A', 'H')
                            AND [DolphinPlatform].[dbo].[Patients].patid = PatMain.patid
                            {(Config.MultiClinic ? $" AND PatMain.locID = '{referenceId}'" : "")}
                            AND contCode = 'Regular')
                            +
                            (SELECT ISNULL(Sum(ledgRemainder),0)
                            FROM [DolphinPlatform].[dbo].[Ledgers] INNER JOIN [DolphinPlatform].[dbo].[Patients] ON [DolphinPlatform].[dbo].[Ledgers].patID = [DolphinPlatform].[dbo].[Patients].patID
                            WHERE transtCode IN('CHARGE', 'PAYMENT')
                            AND [DolphinPlatform].[dbo].[Patients].patid = PatMain.patid
                            {(Config.MultiClinic ? $" AND PatMain.locID = '{referenceId}'" : "")}
                            AND insID Is Null)
                        -
                        (
                            ISNULL((SELECT sum(ledgAmount)
                            FROM [DolphinPlatform].[dbo].[Ledgers] INNER JOIN [DolphinPlatform].[dbo].[Patients] ON [DolphinPlatform].[dbo].[Ledgers].patID = [DolphinPlatform].[dbo].[Patients].patID
                            AND transtCode = 'CONTRACT'
                            AND subtCode = 'CONSTART'
                            AND [DolphinPlatform].[dbo].[Patients].patid = PatMain.patid
                            {(Config.MultiClinic ? $" AND PatMain.locID = '{referenceId}'" : "")}
                            AND ledgAmount > 0
                            GROUP BY subtCode),0)

                        +

                            ISNULL((SELECT sum(ledgAmount)
                            FROM [DolphinPlatform].[dbo].[Ledgers] INNER JOIN [DolphinPlatform].[dbo].[Services] ON [DolphinPlatform].[dbo].[Ledgers].servID = [DolphinPlatform].[dbo].[Services].servID
                            INNER JOIN [DolphinPlatform].[dbo].[Patients] ON [DolphinPlatform].[dbo].[Ledgers].patID = [DolphinPlatform].[dbo].[Patients].patID
                            WHERE transtCode = 'CHARGE'
                            AND [DolphinPlatform].[dbo].[Ledgers].servCode NOT IN ('INITCHARGE','CONCHARGE')
                            AND([DolphinPlatform].[dbo].[Services].servIsAdjustment = 0 OR [DolphinPlatform].[dbo].[Services].servIsAdjustment Is Null)
                            AND [DolphinPlatform].[dbo].[Services].servAffectsProduction<> 0
                              AND pinsID Is Null
                            AND trfrID Is Null
                            AND [DolphinPlatform].[dbo].[Patients].patid = PatMain.patid
                            {(Config.MultiClinic ? $" AND PatMain.locID = '{referenceId}'" : "")}
                            ),0)

                        +

                            ISNULL((Select sum([DolphinPlatform].[dbo].[LedgerJoin].ljoinAmountUnapplied-[DolphinPlatform].[dbo].[LedgerJoin].ljoinAmountApplied)
                            FROM [DolphinPlatform].[dbo].[Ledgers] LedgerCredit inner join [DolphinPlatform].[dbo].[SubTransactionTypes] ON LedgerCredit.subtCode = [DolphinPlatform].[dbo].[SubTransactionTypes].subtCode
                            INNER JOIN [DolphinPlatform].[dbo].[LedgerJoin] ON LedgerCredit.ledgID = [DolphinPlatform].[dbo].[LedgerJoin].ljoinCredit
                            INNER JOIN [DolphinPlatform].[dbo].[Ledgers] LedgerDebit ON [DolphinPlatform].[dbo].[LedgerJoin].ljoinDebit = LedgerDebit.ledgID
                            INNER JOIN [DolphinPlatform].[dbo].[Patients] ON LedgerDebit.patID = [DolphinPlatform].[dbo].[Patients].patID
                            WHERE LedgerCredit.transtCode = 'PAYMENT'
                            AND LedgerCredit.insID Is Null
                            AND LedgerCredit.trfrID Is Null
                            AND [DolphinPlatform].[dbo].[Patients].patid = PatMain.patid
                            {(Config.MultiClinic ? $" AND PatMain.locID = '{referenceId}'" : "")}
                            ),0)

                        +

                            ISNULL((Select sum(ledgAmount)
                            FROM [DolphinPlatform].[dbo].[Ledgers] INNER JOIN [DolphinPlatform].[dbo].[AdjustmentTypes] ON [DolphinPlatform].[dbo].[Ledgers].adjtNumber = [DolphinPlatform].[dbo].[AdjustmentTypes].adjtNumber
                            INNER JOIN [DolphinPlatform].[dbo].[Patients] ON [DolphinPlatform].[dbo].[Ledgers].patID = [DolphinPlatform].[dbo].[Patients].patID
                            WHERE transtCode = 'ADJUSTMENT'
                            AND [DolphinPlatform].[dbo].[Ledgers].adjtNumber NOT IN (6)
                            AND pinsID Is Null
                            AND [DolphinPlatform].[dbo].[Patients].patid = PatMain.patid
                            {(Config.MultiClinic ? $" AND PatMain.locID = '{referenceId}'" : "")}
                            ),0)

                        +

                            ISNULL((Select sum([DolphinPlatform].[dbo].[LedgerJoin].ljoinAmountUnapplied-[DolphinPlatform].[dbo].[LedgerJoin].ljoinAmountApplied)
                            FROM [DolphinPlatform].[dbo].[Ledgers] LedgerCredit inner join [DolphinPlatform].[dbo].[SubTransactionTypes] ON LedgerCredit.subtCode = [DolphinPlatform].[dbo].[SubTransactionTypes].subtCode
                            INNER JOIN [DolphinPlatform].[dbo].[LedgerJoin] ON LedgerCredit.ledgID = [DolphinPlatform].[dbo].[LedgerJoin].ljoinCredit
                            INNER JOIN [DolphinPlatform].[dbo].[Ledgers] LedgerDebit ON [DolphinPlatform].[dbo].[LedgerJoin].ljoinDebit = LedgerDebit.ledgID
                            INNER JOIN [DolphinPlatform].[dbo].[Patients] ON LedgerDebit.patID = [DolphinPlatform].[dbo].[Patients].patID
                            WHERE LedgerCredit.transtCode = 'PAYMENT'
                            AND LedgerCredit.insID Is Null
                            AND LedgerCredit.trfrID Is Not Null
                            AND [DolphinPlatform].[dbo].[Patients].patid = PatMain.patid
                            {(Config.MultiClinic ? $" AND PatMain.locID = '{referenceId}'" : "")}
                            ),0)

                        +

                            ISNULL((Select sum(ledgAmount)
                            FROM [DolphinPlatform].[dbo].[Ledgers] INNER JOIN [DolphinPlatform].[dbo].[Patients] ON [DolphinPlatform].[dbo].[Ledgers].patID = [DolphinPlatform].[dbo].[Patients].patID
                            WHERE transtCode = 'CONTRACT'
                            AND servCode IN ('ORIGINALA','ORIGINALB','ORIGINAL','CRCA')
                            AND pinsID Is Null
                            AND [DolphinPlatform].[dbo].[Patients].patid = PatMain.patid
                            {(Config.MultiClinic ? $" AND PatMain.locID = '{referenceId}'" : "")}
                            ),0)
                        +
                            ISNULL((SELECT sum(ledgAmount)
                            FROM [DolphinPlatform].[dbo].[Ledgers] INNER JOIN [DolphinPlatform].[dbo].[Services] ON [DolphinPlatform].[dbo].[Ledgers].servID = [DolphinPlatform].[dbo].[Services].servID
                            INNER JOIN [DolphinPlatform].[dbo].[Patients] ON [DolphinPlatform].[dbo].[Ledgers].patID = [DolphinPlatform].[dbo].[Patients].patID
                            WHERE transtCode = 'CHARGE'
                            AND [DolphinPlatform].[dbo].[Ledgers].servCode NOT IN ('INITCHARGE','CONCHARGE')
                            AND pinsID Is Null
                            AND(trfrID Is Not Null OR [DolphinPlatform].[dbo].[Services].servIsAdjustment<> 0 OR [DolphinPlatform].[dbo].[Services].servAffectsProduction Is Null OR [DolphinPlatform].[dbo].[Services].servAffectsProduction = 0)
                            AND [DolphinPlatform].[dbo].[Patients].patid = PatMain.patid
                            {(Config.MultiClinic ? $" AND PatMain.locID = '{referenceId}'" : "")}
                            ),0)
                        +
                            ISNULL((SELECT sum(ledgAmount)
                            FROM [DolphinPlatform].[dbo].[Ledgers] INNER JOIN [DolphinPlatform].[dbo].[Patients] ON [DolphinPlatform].[dbo].[Ledgers].patID = [DolphinPlatform].[dbo].[Patients].patID

                            INNER JOIN [DolphinPlatform].[dbo].[Locations] ON [DolphinPlatform].[dbo].[Patients].locID = [DolphinPlatform].[dbo].[Locations].locID
                            AND transtCode = 'CONTRACT'
                            AND subtCode = 'CONUNSTART'
                            AND ledgAmount < 0
                            AND [DolphinPlatform].[dbo].[Patients].patid = PatMain.patid
                            {(Config.MultiClinic ? $" AND PatMain.locID = '{referenceId}'" : "")}
                            ),0)
                        +
                            ISNULL((SELECT sum(ledgAmount)
                            FROM [DolphinPlatform].[dbo].[Ledgers]
                            WHERE transtCode = 'LOCATION'
                            AND pinsID Is Null
                            AND [DolphinPlatform].[dbo].[Ledgers].patid = PatMain.patid
                            ),0))
                        ),2) as numeric(36,2)) as amount_due_from_patient

                        from [DolphinPlatform].[dbo].[Patients] PatMain
                    INNER JOIN (
                        SELECT patid, SUM(Amount) as lifetime_value from(
                        SELECT RIGHT(patid,12) as patid,TranstCode,
                        CASE WHEN TranstCode='CONTRACT' OR TranstCode='INSURANCE'  then Ledgamount ELSE 0 END as Amount
                        from [DolphinPlatform].[dbo].[Ledgers]
                        ) as totals group by patid
                    ) as TV on TV.patid=RIGHT(PatMain.Patid,12){(Config.MultiClinic ? $" WHERE PatMain.locID = '{referenceId}'" : "")}", SyncSettings.GarleVan.PageSize, "PatientAccounting", "/api/practicemanagement/patient_accounting", false, true, 0, "", CurrentClinic);

            // Only the exact text "Error" counts as failure here.
            if (error == "Error")
            {
                // Returns without calling SyncSuccess.Sync, so no new sync time is recorded for
                // this run.
                return false;
            }

            // Records the time taken before the query under the key "patientaccounting"; the other
            // arguments are fixed at 0, 0 and 1.
            DrameTia.Jobs.SyncSuccess.Sync("patientaccounting", last, 0, 0, 1);
            return true;
        }
    }
}
