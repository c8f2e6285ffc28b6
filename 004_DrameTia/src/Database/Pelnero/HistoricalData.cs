/*
 * Builds the historical appointment feed in stages: one appointment query, an unpivot of the
 * twenty code slots into one row per slot, removal of empty slots, two procedure lookups joined in
 * and merged, a per-appointment aggregation into a JSON array string, and a final post. The time
 * window is three years back on an initial sync and Scheduling.LastUpdate otherwise, and the same
 * lower bound also limits the procedure log query. If any appointment ends up with no usable slot,
 * the run instead posts every appointment with a fixed length, a fixed fee and an empty procedure
 * list. A success stamp is written only after an empty result or after a post whose response does
 * not contain "error".
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using DrameTia.Database.ParseFile;
using DrameTia.Jobs;

namespace DrameTia.Database.Pelnero
{
    /// <summary>
    /// Pulls past appointments for one clinic from the Pelnero database, expands each into its up
    /// to twenty procedure code slots, attaches procedure JSON, and posts the result to the
    /// historical appointments endpoint.
    /// </summary>
    class HistoricalData
    {
        /// <summary>
        /// Returns true when the run is stopped, when no appointments are found, or when the post
        /// succeeds. Returns false only when the endpoint response contains "error" in any letter
        /// case, and in that case no success stamp is written.
        /// </summary>
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            // The office settings are used only by the two GenericReader posts below.
            Settings.Office Office = Settings.Office.GetOffice(CurrentClinic);

            // Captured before any query runs, so the time passed to SyncSuccess.Sync is the start
            // of this run, not its end.
            var syncDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The default lower bound is 36 months before now, in the same text format as
            // syncDate. It is spliced directly into the SQL as a quoted literal.
            var date1 = DateTime.Now.AddMonths(-36).ToString("yyyy-MM-dd HH:mm:ss");
            var filter = "";
            if (!initialSync)
            {
                // For incremental runs the bound becomes Scheduling.LastUpdate as text.
                // Concatenating with "" turns a null into an empty string, and single quotes are
                // doubled because the value is placed inside a SQL string literal. This value also
                // becomes the apptdate bound in this query and the procdate bound in the procedure
                // log query below.
                date1 = ("" + Scheduling.LastUpdate).Replace("'", "''");
                // Appended after the apptdate condition. An incremental run therefore needs both a
                // later appointment date and a later modification time.
                filter = "AND automodifiedtimestamp  >= '" + date1 + "'";
            }

            // Checked after the dates are computed but before any query. Returning true makes a
            // stopped run look successful to the caller, but no sync stamp is written.
            if (Config.stopProcess)
            {
                return true;
            }

            // reference_state maps status and apptflag through the CASE; any combination not
            // listed yields NULL. start_at joins the date with the hour and the minute, with the
            // minute left-padded to two digits and spaces removed. For example, timehr 9 and
            // timemin 5 give a time part of 9:05:00, because the hour is not padded. Each row
            // carries twenty codeid and twenty codetype columns that are unpivoted below.
            var dt = DatabaseTools.ToDataTable(PelneroDB.ExecuteAndPostQuery(@"SELECT Cast(appt.apptid AS BIGINT)                        AS reference_id,
                        appt.patid                                           AS patient_reference_id,
                            Cast(appt.apptflag AS BIGINT)                     AS reference_status,
                        CASE
                            WHEN status = 100 THEN 239
                            WHEN status = 101 THEN 237
                            WHEN apptflag = 0 AND ( status < 11 AND status !=- 106 ) THEN 253
                            WHEN apptflag = 1 AND ( status < 11 AND status !=- 106 ) THEN 255
                            WHEN apptflag = 2
                                AND ( status < 11 AND status !=- 106 ) THEN 238
                            WHEN ( status = -106 OR status = 150 ) THEN 236
                        END                                                   AS reference_state,
                             appt.provid                                   AS provider_reference_id,
                        apptlen, amt,
                        codeid1, codeid2, codeid3, codeid4, codeid5, codeid6, codeid7, codeid8, codeid9,  codeid10, codeid11, codeid12, codeid13, codeid14, codeid15, codeid16, codeid17, codeid18, codeid19, codeid20,
                        codetype1, codetype2, codetype3, codetype4, codetype5, codetype6, codetype7, codetype8, codetype9, codetype10, codetype11, codetype12, codetype13, codetype14, codetype15, codetype16, codetype17, codetype18, codetype19, codetype20,
                        CASE
                            WHEN apptdate IS NULL THEN To_char(automodifiedtimestamp, 'YYYY-MM-DD hh:mm:ss')
                            ELSE To_char(apptdate, 'YYYY-MM-DD') + ' ' + Replace(To_char(timehr) + ':' +
                            Lpad(Replace(To_char(timemin), ' ', '' ), 2, '0') + ':00', ' ', '')
                        END                                                   AS start_at
                    FROM   ADMIN.appt
                    WHERE status != 100  AND appt.patid != 0 AND  apptdate >  '" + date1 + "'" + filter, 500000, "appointmentData-" + CurrentClinic, " / api/Pelnero/appointments Prep Appointments", true, false, 0, "PelneroHistoricalAppointments", CurrentClinic));
            // Stage logs report row counts after each step, so a drop between stages shows where
            // rows were filtered out or collapsed.
            Program.WriteLine("Historical Stage 1. Rows: " + dt.Rows.Count, false, 5, false);
            // With no appointments, the run records success at syncDate with zero counts and skips
            // both procedure queries.
            if (dt.Rows.Count == 0)
            {
                SyncSuccess.Sync("historical_appointments", syncDate, 0, 0, CurrentClinic);
                return true;
            }
            // Turns each appointment row into twenty rows, one per slot, copying the appointment
            // fields onto each. The slot number goes into codeid as "1" to "20". Columns are read
            // as CodeId1 and CodeType1 while the SQL returns codeid1 and codetype1; this works
            // because DataTable column lookup falls back to a case-insensitive match. For example,
            // 3 appointments give 60 rows. Distinct compares all property values, and the slot
            // number differs on every row, so it removes only rows repeated from identical source
            // rows.
            var dtPreProcedureCodes = CustomLINQtoDataSetMethods.ToDataTable(dt.AsEnumerable().SelectMany(row => new[] {
                new
                { codeid = "1",
                    CodeId = row["CodeId1"],
                    CodeType = row["CodeType1"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "2",
                    CodeId = row["CodeId2"],
                    CodeType = row["CodeType2"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },new
                { codeid ="3",
                    CodeId = row["CodeId3"],
                    CodeType = row["CodeType3"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },new
                { codeid = "4",
                    CodeId = row["CodeId4"],
                    CodeType = row["CodeType4"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },new
                { codeid = "5",
                    CodeId = row["CodeId5"],
                    CodeType = row["CodeType5"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },new
                { codeid = "6",
                    CodeId = row["CodeId6"],
                    CodeType = row["CodeType6"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "7",
                    CodeId = row["CodeId7"],
                    CodeType = row["CodeType7"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "8",
                    CodeId = row["CodeId8"],
                    CodeType = row["CodeType8"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "9",
                    CodeId = row["CodeId9"],
                    CodeType = row["CodeType9"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "10",
                    CodeId = row["CodeId10"],
                    CodeType = row["CodeType10"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "11",
                    CodeId = row["CodeId11"],
                    CodeType = row["CodeType11"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "12",
                    CodeId = row["CodeId12"],
                    CodeType = row["CodeType12"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "13",
                    CodeId = row["CodeId13"],
                    CodeType = row["CodeType13"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "14",
                    CodeId = row["CodeId14"],
                    CodeType = row["CodeType14"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "15",
                    CodeId = row["CodeId15"],
                    CodeType = row["CodeType15"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "16",
                    CodeId = row["CodeId16"],
                    CodeType = row["CodeType16"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "17",
                    CodeId = row["CodeId17"],
                    CodeType = row["CodeType17"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "18",
                    CodeId = row["CodeId18"],
                    CodeType = row["CodeType18"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "19",
                    CodeId = row["CodeId19"],
                    CodeType = row["CodeType19"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                },
                new
                { codeid = "20",
                    CodeId = row["CodeId20"],
                    CodeType = row["CodeType20"],
                    reference_id = row["reference_id"],
                    apptlen = row["apptlen"],
                    amt = row["amt"],
                    patient_reference_id =
                        row["patient_reference_id"],
                    reference_status = row["reference_status"],
                    reference_state = row["reference_state"],
                    start_at = row["start_at"],
                    provider_reference_id =
                        row["provider_reference_id"]
                }
            }).Distinct())
                ;
            // The unpivoted rows are written to the SQLite table PreProcedureCodes. Nothing later
            // in this method reads them back.
            SQLiteStorage.ImportDataToSQLiteDatabase("PreProcedureCodes", dtPreProcedureCodes);
            Program.WriteLine("Historical Stage 2. Rows: " + dtPreProcedureCodes.Rows.Count, false, 5, false);

            // Drops empty slots, whose CodeId is "0" or empty. The stage 2 columns apptlen, amt and
            // patient_reference_id go on as appointment_length, total_fee and patid.
            var dtHistoricalData2 = CustomLINQtoDataSetMethods.ToDataTable(dtPreProcedureCodes
                .AsEnumerable().Where(t1 => t1["CodeId"].ToString() != "0").Where(t1 => t1["CodeId"].ToString() != "").
                Where(t1 => !string.IsNullOrEmpty(t1["CodeId"].ToString()))
                .Select(t1 => new
                {
                    CodeId = t1["CodeId"],
                    CodeType = t1["CodeType"],
                    reference_id = t1["reference_id"],
                    appointment_length = t1["apptlen"],
                    total_fee = t1["amt"],
                    patid = t1["patient_reference_id"],
                    reference_status = t1["reference_status"],
                    reference_state = t1["reference_state"],
                    start_at = t1["start_at"],
                    provider_reference_id =
                        t1["provider_reference_id"]
                }).Distinct());
            // The filter above does not carry the slot number forward. If an appointment lists the
            // same code and type in two slots, its two rows become identical and Distinct merges
            // them into one, so this count can be lower than the number of non-empty slots.
            Program.WriteLine("Historical Stage 3. Rows: " + dtHistoricalData2.Rows.Count, false, 5, false);
            // If fewer appointments have procedure rows left than there are appointments, some
            // appointment has no codes at all, and the whole batch is sent without procedures
            // rather than dropping those appointments.
            if (dtHistoricalData2.AsEnumerable().Select(t1 => t1["reference_id"].ToString()).Distinct().Count() < dt.Rows.Count)
            {
                // For example, with 3 appointments where one has every slot at "0", only 2
                // distinct reference_ids remain, 2 is less than 3, and this branch runs. One
                // appointment without codes changes the output for the whole batch.
                Program.WriteLine("InsufficientProcedures, not joining them. ",false,4,false);
                // Every appointment gets appointment_length "60", total_fee "1" and procedures
                // "[]" in place of its queried apptlen and amt. The columns are named
                // patient_reference_id, matching the main path's final output.
                var DtFinalBefore = CustomLINQtoDataSetMethods.ToDataTable(dt
                    .AsEnumerable().Select(t1 => new
                    {
                        reference_id = t1["reference_id"],
                        patient_reference_id = t1["patient_reference_id"],
                        provider_reference_id = t1["provider_reference_id"],
                        reference_status = t1["reference_status"],
                        reference_state = t1["reference_state"],
                        start_at = t1["start_at"],
                        appointment_length = "60",
                        total_fee = "1",
                        procedures = "[]"
                    }).Distinct());
                Program.WriteLine("Performed: FinalResults, Count: " + DtFinalBefore.Rows.Count, false, 8, false);

                // The response is lowercased before the substring check, so "Error", "ERROR" or
                // any text containing the word counts as failure. The method then returns false
                // before the success stamp.
                if (DatabaseTools.GenericReader(null, 500, "/api/opendental/historical_appointments", 0, false, true, "", DtFinalBefore, "PelneroHistoricalDataStripped-" + CurrentClinic, Office).ToLower().Contains("error"))
                {
                    return false;
                }

                // The stamp is written even though procedures were left out of this post.
                SyncSuccess.Sync("historical_appointments", syncDate,0,0,CurrentClinic);
                return true;
            }
            // Builds one JSON object per logged procedure as text inside the SQL, with the quotes
            // doubled for the verbatim C# string. For example, description X, code Y, category '2'
            // and amt 50 produce {"description":
            // "X","code":"Y","is_hygiene":"1","procedure_fee":50}; any other category gives
            // is_hygiene "0". The fee is left unquoted as a number. procedures0 is an empty column
            // here so this table has the same shape as the code table below. Only procedure rows
            // after date1 are fetched.
            var dtProcedureCodesCodeIdWReportedFee = PelneroDB.ExecuteAndPostQuery(@"SELECT
                            admin.fullproclog.procid      AS procid,
                            admin.fullproclog.proccodeid,
                   Concat(Concat(Concat(Concat(Concat(Concat(
                   '{""description"": ""', Trim(admin.proccode.descript)),
                     Concat('"",""code"":""', Trim(admin.proccode.adacode))),
                     Concat('"",""is_hygiene"":""',
                        CASE
                            WHEN category = '2' THEN '1'
                            ELSE '0'
                        END
                        )
                    ), '"",""procedure_fee"":'), to_char(admin.fullproclog.amt)),'}') AS  procedures,
                    '' as procedures0
                        FROM   admin.fullproclog
                               INNER JOIN admin.proccode
                                       ON admin.fullproclog.proccodeid = admin.proccode.proccodeid
                            WHERE   procdate >  '" + date1 + @"'
               ", 500000, "HistoricalDataPrep-" + CurrentClinic, "/api/Pelnero/PelneroProcedureCodes - Prep PelneroProcedureCodes", true, false, 0, "PelneroProcedureCodes", 1);
             // Lists every procedure code with no date filter and a NULL procid. Here the JSON is
             // placed in procedures0 with procedure_fee fixed at 0, and procedures is empty. This
             // is the reverse of the table above, which is what lets the CodeType test in the
             // joins pick the right column from each table.
             var  dtProcedureCodesCId = PelneroDB.ExecuteAndPostQuery(@"SELECT NULL                                AS    procid,
                           admin.proccode.proccodeid,
                           '' as procedures, 

                           Concat(Concat(Concat(Concat('{""description"": ""', Trim(
                                                admin.proccode.descript)),
                                         Concat
                                                (
                                                       '"",""code"":""', Trim(admin.proccode.adacode)
                                         )),
                                         Concat('"",""is_hygiene"":""', CASE
                                                                      WHEN category = '2' THEN '1'
                                                                      ELSE '0'
                                                                    END)), '"",""procedure_fee"":0}') AS
                           procedures0
                    FROM   admin.proccode ", 500000, "HistoricalDataPrep2-" + CurrentClinic, "/api/Pelnero/PelneroProcedureCodes - Prep PelneroProcedureCodes", true, false, 0, "PelneroProcedureCodes", 1);
             // Both query results are converted to DataTables before the LINQ joins, which read
             // columns by name.
             var dtProcedureCodesCodeIdWReportedFee2 = DatabaseTools.ToDataTable(dtProcedureCodesCodeIdWReportedFee);
             var dtProcedureCodesCId2 = DatabaseTools.ToDataTable(dtProcedureCodesCId);

             Program.WriteLine("Historical Stage 4. Rows: " + dtProcedureCodesCodeIdWReportedFee2.Rows.Count, false, 5, false);
             Program.WriteLine("Historical Stage 5. Rows: " + dtProcedureCodesCId2.Rows.Count, false, 5, false);
             // The count logged here is the size of the fee-bearing procedure log table, not the
             // code table.
             Program.WriteLine("CodeNamesCId. Rows: " + dtProcedureCodesCodeIdWReportedFee2.Rows.Count + " Starting Joining", false, 5, false);

            // Matches slot CodeIds to procedure code ids. A left join, so a slot with no match is
            // kept with empty procedures and its appointment is still sent.
            var DTResultsAll1 = CustomLINQtoDataSetMethods.ToDataTable(
                (dtHistoricalData2.AsEnumerable().GroupJoin(dtProcedureCodesCId2.AsEnumerable(), t1 => (string)t1["CodeId"],
                        t3 => (string)t3["proccodeid"], (t1, joinedT) => new { t1, joinedT })
                    .SelectMany(@b => @b.joinedT.DefaultIfEmpty(), (b, oj) =>
                        new
                        {
                            reference_id = b.t1["reference_id"],
                            patid = b.t1["patid"],
                            provider_reference_id = b.t1["provider_reference_id"],
                            reference_status = b.t1["reference_status"],
                            reference_state = b.t1["reference_state"],
                            start_at = b.t1["start_at"],
                            appointment_length = b.t1["appointment_length"],
                            total_fee = b.t1["total_fee"],
                            procedures = oj == null
                                ? ""
                                : (string)b.t1["CodeType"] == "1"
                                    ? oj["procedures"].ToString()
                                    : oj["procedures0"].ToString()
                        })).Distinct());
               // In this first join, a type "1" slot reads procedures, which is empty in the code
               // table, so it contributes "". Any other type reads procedures0 and gets the
               // zero-fee JSON for its code, or "" when no code matches.
               Program.WriteLine("Historical Stage 6. Rows: " + DTResultsAll1.Rows.Count, false, 5, false);
               // The second join is an inner join on procid: only slots whose CodeId equals a
               // logged procid produce rows. A type "1" slot gets the fee-bearing JSON from the
               // log. Any other type reads procedures0, which is empty in that table, so it
               // contributes "". For example, for a type "1" slot with CodeId 500, this join
               // supplies the fee JSON of procid 500 and the first join supplies "".
               var DTResultsAll2 = CustomLINQtoDataSetMethods.ToDataTable(
               (dtHistoricalData2.AsEnumerable()
                   .GroupJoin(dtProcedureCodesCodeIdWReportedFee2.AsEnumerable(), t1 => (string)t1["CodeId"],
                       t3 => (string)t3["procid"], (t1, joinedT) => new { t1, joinedT }).SelectMany(@b => @b.joinedT, (b, oj) =>
                       new
                       {
                           reference_id = b.t1["reference_id"],
                           patid = b.t1["patid"],
                           provider_reference_id = b.t1["provider_reference_id"],
                           reference_status = b.t1["reference_status"],
                           reference_state = b.t1["reference_state"],
                           start_at = b.t1["start_at"],
                           appointment_length = b.t1["appointment_length"],
                           total_fee = b.t1["total_fee"],
                           procedures = oj == null
                               ? null
                               : (string)b.t1["CodeType"] == "1"
                                   ? oj["procedures"].ToString()
                                   : oj["procedures0"].ToString()
                       })).Distinct());
             Program.WriteLine("Historical Stage 7. Rows: " + DTResultsAll2.Rows.Count, false, 5, false);
                // DTResultsAll refers to the same table object as DTResultsAll1, so Merge appends
                // the second join's rows into DTResultsAll1 itself. No Distinct runs after the
                // merge.
                var DTResultsAll = DTResultsAll1;
                DTResultsAll.Merge(DTResultsAll2);
            Program.WriteLine("Historical Stage 8. Rows: " + DTResultsAll.Rows.Count, false, 5, false);
            // Collects every JSON fragment per appointment into one comma-separated string. Empty
            // fragments produce runs of commas or edge commas, which are trimmed below.
            var dtProcedureCodes = CustomLINQtoDataSetMethods.ToDataTable(DTResultsAll.AsEnumerable()
                .GroupBy(g=> g["reference_id"])
                .Select(s =>
                    new
                    {
                        reference_id = s.Key,
                        procedures = string.Join(",",s.Select(ss=> ss["procedures"]))
                    })
                .Distinct());
            // From here on, each appointment has a single row holding all its fragments. The
            // fragments appear in merged row order, so rows from the first join come before rows
            // from the second.
            Program.WriteLine("ProcedureCodes. Rows: " + dtProcedureCodes.Rows.Count + " Starting Final", false, 5, false);
            Program.WriteLine("Historical Stage 9. Rows: " + dtProcedureCodes.Rows.Count, false, 5, false);
            // Each merged row is joined to its appointment's aggregated string by reference_id.
            // Every projected field is at appointment level, and the per-slot procedures value is
            // replaced by the aggregate. Rows of the same appointment therefore become identical,
            // and Distinct reduces them to one row per appointment. The cleanup collapses comma
            // runs and then strips an edge comma. For example, ",,{A},{B}," becomes ",{A},{B},"
            // and then "[{A},{B}]". When every fragment is empty, ",," becomes "," and then "[]".
            var dtHistoryFinal = CustomLINQtoDataSetMethods.ToDataTable(DTResultsAll.AsEnumerable().
                GroupJoin(dtProcedureCodes.AsEnumerable().DefaultIfEmpty(), t1 => (string)t1["reference_id"],
                    t3 => (string)t3["reference_id"], (t1, joinedT) => new { t1, joinedT }).SelectMany(b => b.joinedT.DefaultIfEmpty(), (b, oj) =>
                    new
                    {
                        reference_id = b.t1["reference_id"],
                        patient_reference_id = b.t1["patid"],
                        provider_reference_id = b.t1["provider_reference_id"],
                        reference_status = b.t1["reference_status"],
                        reference_state = b.t1["reference_state"],
                        start_at = b.t1["start_at"],
                        appointment_length = b.t1["appointment_length"],
                        total_fee = b.t1["total_fee"],
                        procedures = oj == null
                            ? null
                            : "[" + Regex.Replace(Regex.Replace(oj["procedures"].ToString(), ",{2,}", ","), "(^,)|(,$)", string.Empty) +
                              "]"
                    }).Distinct());

            Program.WriteLine("Historical Stage 10. Rows: " + dtHistoryFinal.Rows.Count, false, 5, false);
            Program.WriteLine("Performed: FinalResults, Count: " + dtHistoryFinal.Rows.Count, false, 8, false);

            // The same failure rule as the fallback post applies: any response containing "error"
            // in any letter case returns false, and no stamp is written.
            if (DatabaseTools.GenericReader(null, 500, "/api/opendental/historical_appointments", 0, false, true, "", dtHistoryFinal, "PelneroHistoricalData-"+ CurrentClinic, Office
                ).ToLower().Contains("error"))
            {
                return false;
            }


            // The stamp uses the time captured before the queries, not the time the post finished.
            SyncSuccess.Sync("historical_appointments", syncDate, 0, 0, CurrentClinic);
            return true;
        }
    }
}
