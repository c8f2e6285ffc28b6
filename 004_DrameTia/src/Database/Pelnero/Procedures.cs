/*
 * Builds a table of appointment procedures for one clinic and hands it to
 * DatabaseTools.GenericReader for the /api/pelnero/appointments/procedures endpoint. GetProcedures
 * picks the start date. GetAppointmentProcedures runs three queries through
 * PelneroDB.ExecuteAndPostQuery. FlattenProcedures turns each appointment's twenty code slots into
 * one row per code, and a LINQ join then resolves each code to its descriptions and ADA code. A
 * null from the table-building step makes GetProcedures return false.
 */
using Newtonsoft.Json;
using DrameTia.Settings;
using System;
using System.Data;
using System.Data.Odbc;
using System.Dynamic;
using System.Linq;

namespace DrameTia.Database.Pelnero
{
    class Procedures
    {
        public static int multiples = 5000;

        /// <summary>
        /// Returns true when Config.stopProcess is set or when the table was handed on. It returns
        /// false only when GetAppointmentProcedures yields null. The result of GenericReader is not
        /// examined.
        /// </summary>
        public static Boolean GetProcedures(Boolean initialSync = false, int CurrentClinic = 1)
        {
            Settings.Office CurrentOffice = Office.GetOffice(CurrentClinic);
            var CurrentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (Config.stopProcess)
            { return true; }
            // An initial sync starts from the configured minimum record date, and any other run
            // starts from Scheduling.LastUpdate. Either text goes through DateTime.Parse, which
            // throws on text it cannot read, and nothing in this method catches that.
            var MinDate = SyncSettings.GarleVan.MinimumRecordDate;
            if (!initialSync)
            {
                MinDate = Scheduling.LastUpdate;
            }
            DataTable apptProcsRez = GetAppointmentProcedures(DateTime.Parse(MinDate), CurrentOffice);

            if (apptProcsRez == null)
            {
                return false;
            };


            // Keyed per clinic, so clinic 3 gives "procedures3".
            string typeName = "procedures"+ CurrentClinic.ToString();
            DatabaseTools.GenericReader(null, 500, "/api/pelnero/appointments/procedures", 0, false, true, "", apptProcsRez,
                typeName, CurrentOffice);

            return true;
        }

        /// <summary>
        /// Returns one row per distinct appointment and procedure code, with the patient id, the
        /// ADA code and both descriptions. It returns null when the flatten step or the join step
        /// fails.
        /// </summary>
        public static System.Data.DataTable GetAppointmentProcedures(DateTime minDate, Office CurrentOffice)
        {
            // A row qualifies when it was modified after minDate or is dated after it. It must
            // also be dated on or after minDate and must not have pinboard set to 1. A non-empty
            // IgnoreLocations is pasted in as the operator id list, so it must already be valid
            // SQL list text.
            var appts = FlattenProcedures(PelneroDB.ExecuteAndPostQuery($@"
                                        SELECT apptid,patid,apptdate,codeid1, codetype1,codeid2, codetype2,codeid3, codetype3,codeid4, codetype4,codeid5,
                                        codetype5,codeid6, codetype6,codeid7, codetype7,codeid8, codetype8,codeid9, codetype9,codeid10, codetype10,codeid11,
                                        codetype11,codeid12, codetype12,codeid13, codetype13,codeid14, codetype14,codeid15, codetype15,codeid16,
                                        codetype16,codeid17, codetype17,codeid18, codetype18,codeid19, codetype19,codeid20, codetype20
                                        FROM admin.appt
                                        WHERE
                                            (automodifiedtimestamp > '{minDate:yyyy-MM-dd HH:mm:ss}' OR apptdate > '{minDate:yyyy-MM-dd HH:mm:ss}')
                                            AND apptdate >= '{minDate:yyyy-MM-dd HH:mm:ss}'
                                            AND pinboard != 1
                                            {(!string.IsNullOrEmpty(CurrentOffice.IgnoreLocations) ? " AND opid NOT IN ( " + CurrentOffice.IgnoreLocations + ")" : "")}
                                    ", 10000, "admin.appt", "appointmentsData/procedures", true, false));

            if (appts == null)
            {
                return null;
            }
            Program.WriteLine("Step 4: ");
            var procs = DatabaseTools.ToDataTable(PelneroDB.ExecuteAndPostQuery(@"
                        SELECT proccodeid, descript, abbrevdescript, adacode
                        FROM admin.proccode
                    ", 10000, "admin.proccode", "proccodeData", true, false));
            // Only log rows modified or dated after minDate are loaded, so an appointment code
            // that points at an older log row finds no match in the join below.
            var fullProcs = DatabaseTools.ToDataTable(PelneroDB.ExecuteAndPostQuery($@"
                            SELECT procid, proccodeid
                            FROM admin.fullproclog WHERE
                                            (automodifiedtimestamp > '{minDate:yyyy-MM-dd HH:mm:ss}' OR procdate > '{minDate:yyyy-MM-dd HH:mm:ss}') ", 10000, "admin.fullproclog", "fullproclogData", true, false));
            Program.WriteLine("Step 7: ");



            // Only the projections and the join sit inside the try. An exception there is logged,
            // and the method falls through to return null.
            try
            {
                var Appts = appts.AsEnumerable().Select(r => new { apptId = r.Field<string>("apptid"), patId = r.Field<string>("patid"), apptDate = r.Field<string>("apptdate"), CodeId = r.Field<string>("codeid"), codeType = r.Field<string>("codetype") }).ToList();
                var Procs = procs.AsEnumerable().Select(r => new { ProcCodeId = r.Field<string>("proccodeid"), Descript = r.Field<string>("descript"), AbbrevDescript = r.Field<string>("abbrevdescript"), AdaCode = r.Field<string>("adacode") }).ToList();
                Program.WriteLine("Step 7.5: ");
                var FullProcs = fullProcs.AsEnumerable().Select(r => new { ProcId = r.Field<string>("procid"), ProcCodeId = r.Field<string>("proccodeid") }).ToList();
                Program.WriteLine("Step 7.8: ");

                // Each code id is first looked up as a fullproclog procid. When a log row matches,
                // its proccodeid selects the proccode row; otherwise the code id itself is tried
                // as a proccodeid. For example, code 44 with a log row of procid 44 and proccodeid
                // 7 uses proccode 7, and with no log row it uses proccode 44. A missing proccode
                // row gives "N/A" texts. Distinct compares every field, so the same code in two
                // slots of one appointment collapses to one row.
                return CustomLINQtoDataSetMethods.ToDataTable((from f in Appts
                                                              join full in FullProcs
                                                              on f.CodeId equals full.ProcId into fullJoin
                                                              from full in fullJoin.DefaultIfEmpty()
                                                              join proc in Procs
                                                              on full?.ProcCodeId ?? f.CodeId equals proc.ProcCodeId into procJoin
                                                              from proc in procJoin.DefaultIfEmpty()
                                                              select new
                                                              {
                                                                  // Appointment 812 with code 44 gives "812.44".
                                                                  unique_id = f.apptId + "." + f.CodeId,
                                                                  ApptId = f.apptId,
                                                                  AdaCode = proc?.AdaCode ?? "N/A",
                                                                  AbbrevDescript = proc?.AbbrevDescript ?? "N/A",
                                                                  Descript = proc?.Descript ?? "N/A",
                                                                  PatId = f.patId
                                                              }).Distinct()
                                                );
            }
            catch (Exception ex)
            {
                Program.WriteLine("Procedures Exception: " + ex.Message, true, 1);

            }
            return null;
        }

        /// <summary>
        /// Catches any exception raised while building the table and returns null instead, which
        /// the caller treats as failure.
        /// </summary>
        public static System.Data.DataTable FlattenProcedures(string data)
        {


            try
            {
                var BigTable = DatabaseTools.ToDataTable(data);

                DataTable resultTable = new DataTable();
                resultTable.Columns.Add("apptid", typeof(string));
                resultTable.Columns.Add("patid", typeof(string));
                resultTable.Columns.Add("apptdate", typeof(string));
                resultTable.Columns.Add("codeid", typeof(string));
                resultTable.Columns.Add("codetype", typeof(string));

                foreach (DataRow row in BigTable.Rows)
                {
                    var apptId = row.Field<string>("apptid");
                    var patId = row.Field<string>("patid");
                    var apptDate = row.Field<string>("apptdate");


                    // Slots 1 to 20 match the codeidN and codetypeN columns selected by
                    // GetAppointmentProcedures.
                    for (int i = 1; i <= 20; i++)
                    {
                        string codeIdName = "codeid" + i.ToString();
                        string codeTypeName = "codetype" + i.ToString();

                        if (row.Table.Columns.Contains(codeIdName) && !row.IsNull(codeIdName))
                        {
                            string codeIdValue = row.Field<string>(codeIdName);
                            int parsedCodeId = 0;

                            // A slot is kept only if its text parses as an integer above zero.
                            // "44" is kept, while "0", "-3" and "abc" are dropped. The stored
                            // value is the original text, not the parsed number.
                            if (int.TryParse(codeIdValue, out parsedCodeId) && parsedCodeId > 0)
                            {
                                // pull associated codetype
                                string codeTypeValue = row.Field<string>(codeTypeName);

                                DataRow newRow = resultTable.NewRow();
                                newRow["apptid"] = apptId;
                                newRow["patid"] = patId;
                                newRow["apptdate"] = apptDate;
                                newRow["codeid"] = codeIdValue;
                                newRow["codetype"] = codeTypeValue;

                                resultTable.Rows.Add(newRow);
                            }
                        }
                    }
                }
                return resultTable;
            }
            catch (Exception ex)
            {
                Program.WriteLine("Flatten Exception: " + ex.Message, true, 1);

            }
            return null;

        }

    }

}
