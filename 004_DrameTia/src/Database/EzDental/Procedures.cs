/*
 * Rebuilds the list of procedures attached to recent appointments and uploads it for one clinic
 * office. Appointment rows from DataQuickStore are filtered by status and a date cutoff, and each
 * appointment's twenty code slots are flattened into separate rows. Type 1 slots point at
 * procedure log entries, which supply the procedure code, amount and offset, while type 0 slots
 * already hold a code id. Both kinds are merged and joined with the PROC_CO2 code table for ADA
 * code and descriptions. On an initial sync the result is also saved as a local index before it is
 * sent through DatabaseTools.GenericReader.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using DrameTia.Database;
using DrameTia.Database.ParseFile;
using static DrameTia.Database.ParseFile.SQLiteStorage;
using System.Globalization;
using DrameTia.Settings;

namespace DrameTia.Database.EzDental
{
    public static class Procedures
    {
        public static bool GetProcedures(bool initialSync = false, int CurrentClinic = 1)
        {
            var office = DrameTia.Settings.Office.GetOffice(CurrentClinic);
            string syncDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Only the cached procedure log is null-checked here; a missing log ends the run with
            // false and nothing is sent.
            DataTable proclog = DataQuickStore.proclog;
            if (proclog == null)
            {
                return false;
            }

            // Log entries with no date, or whose ProcCodeId is "0", are dropped, so a slot
            // pointing at such an entry falls through to the "0" defaults in the later join.
            var ProchCodeList = (from t1 in proclog.AsEnumerable()
                                 where !String.IsNullOrEmpty((string)t1["Date"])
                                 select new { ProcedureId = t1["ProcedureId"], ProcCodeId = t1["ProcCodeId"], Amount = t1["Amount"], Date = t1["Date"], offsetValue = t1["OffsetValue"] })
                                                            .ToDataTable()
                                                            .AsEnumerable()
                                                            .Where(t1 => (string)t1["ProcCodeId"] != "0");

            // Each code row is projected to the columns needed later and deduplicated; the
            // single-element array only serves to build that projection.
            var codesList = (from row in ETL.ParseTable("PROC_CO2").AsEnumerable()
                             from row1 in new[] {new {
                    CodeId = row["CodeId"],
                    ADACode = row["ADACode"],
                    AbbrevDesc = row["AbbrevDesc"],
                    Description = row["Description"],
                    offsetValue = row["OffsetValue"] }}
                             select row1)
                                                            .Distinct()
                                                            .ToDataTable();

            // Either cutoff must be in yyyy-MM-dd HH:mm:ss form, or the date filter below throws
            // when it parses it.
            var minimumRecordDate = SyncSettings.GarleVan.MinimumRecordDate;
            if (!initialSync)
            {
                minimumRecordDate = Scheduling.LastUpdate;
            }

            Program.WriteLine("ProcDate: " + minimumRecordDate);

            // Appointments need a non-empty id, patient and date, must not have the pinned or
            // either treatment-list status, and must fall strictly after the cutoff. The
            // appointment date parses to midnight, so an appointment on the cutoff's own day never
            // passes, whatever time the cutoff carries.
            var finalAppointments = (from row in DataQuickStore.appointments.AsEnumerable()
                                    where (string)row["AppointmentId"] != null && (string)row["AppointmentId"] != "" && (string)row["PatientId"] != null && (string)row["PatientId"] != "" && (string)row["Date"] != null && (string)row["Date"] != "" && Convert.ToInt32(row["Status"]) != (int)LogConstants.pinned && Convert.ToInt32(row["Status"]) != (int)LogConstants.unscheduledTreatmentList && Convert.ToInt32(row["Status"]) != (int)LogConstants.scheduledTreatmentList && DateTime.ParseExact((string)row["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture) > DateTime.ParseExact(minimumRecordDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                    from row1 in new[] {new {
                        // Each appointment expands into twenty rows, one per CodeIdN/CodeTypeN
                        // pair, each carrying the appointment id. Distinct then merges identical
                        // triples, such as two slots of one appointment holding the same code and
                        // type.
                        CodeId = row["CodeId1"],
                        CodeType = row["CodeType1"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId2"],
                        CodeType = row["CodeType2"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId3"],
                        CodeType = row["CodeType3"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId4"],
                        CodeType = row["CodeType4"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId5"],
                        CodeType = row["CodeType5"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId6"],
                        CodeType = row["CodeType6"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId7"],
                        CodeType = row["CodeType7"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId8"],
                        CodeType = row["CodeType8"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId9"],
                        CodeType = row["CodeType9"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId10"],
                        CodeType = row["CodeType10"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId11"],
                        CodeType = row["CodeType11"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId12"],
                        CodeType = row["CodeType12"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId13"],
                        CodeType = row["CodeType13"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId14"],
                        CodeType = row["CodeType14"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId15"],
                        CodeType = row["CodeType15"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId16"],
                        CodeType = row["CodeType16"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId17"],
                        CodeType = row["CodeType17"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId18"],
                        CodeType = row["CodeType18"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId19"],
                        CodeType = row["CodeType19"],
                        reference_id = row["AppointmentId"]
                    },new {
                        CodeId = row["CodeId20"],
                        CodeType = row["CodeType20"],
                        reference_id = row["AppointmentId"]
                    }
                }
                                    select row1)
                           .Distinct()
                           .ToDataTable();

            Program.WriteLine("AppointmentCodes: ");

            // Type 1 slots hold a procedure log id and type 0 slots hold a code id directly; slots
            // with CodeId "0" are skipped in both lists. InitialBal is an empty placeholder that
            // later fills the amount column.
            var AppointmentCodes = (from t1 in finalAppointments.AsEnumerable().Where(t1 => (string)t1["CodeType"] == "1").Where(t1 => (string)t1["CodeId"] != "0") select new { reference_id = t1["reference_id"], CodeId = t1["CodeId"], InitialBal = "" })
                        .ToDataTable();

            var appointmentsLogCodes = (from t1 in finalAppointments.AsEnumerable().Where(t1 => (string)t1["CodeType"] == "0").Where(t1 => (string)t1["CodeId"] != "0") select new { reference_id = t1["reference_id"], CodeId = t1["CodeId"], InitialBal = "" })
                      .ToDataTable();



            // The left join on the log's ProcedureId replaces the slot value with the log's
            // ProcCodeId, Amount and OffsetValue. A slot with no matching log entry keeps its row
            // but gets "0" for all three.
            var Procedures = (from t1 in AppointmentCodes.AsEnumerable()
                              join t2 in ProchCodeList on (string)t1["CodeId"] equals (string)t2["ProcedureId"] into joinedT
                              from oj in joinedT.DefaultIfEmpty()
                              select new { reference_id = t1["reference_id"], CodeId = (oj == null) ? "0" : oj["ProcCodeId"], Amount = (oj == null) ? "0" : oj["Amount"], offsetValue = (oj == null) ? "0" : oj["OffsetValue"] })
                              .ToDataTable();

            // Type 0 slots are added by position into reference_id, CodeId, Amount and
            // offsetValue. Their amount is the empty InitialBal, which later becomes "0", and
            // their offset is passed as null.
            foreach (DataRow logCode in appointmentsLogCodes.AsEnumerable().ToList())
            {
                Procedures.Rows.Add((String)logCode["reference_id"], (String)logCode["CodeId"], (String)logCode["InitialBal"], null);
            }

            Program.WriteLine("Procedures: ");

            // A null table records the sync under a separate label and returns true without
            // uploading.
            if (Procedures == null)
            {
                Jobs.SyncSuccess.Sync("procedures - AppointmentLogCodes=null", syncDate);
                return true;
            }
            //Join with procedure 

            DataTable Procedures_JOIN_ProcCodeList = (from t1 in Procedures.AsEnumerable()
                                            join procCode in codesList.AsEnumerable() on (string)t1["CodeId"] equals (string)procCode["CodeId"] into lc
                                            from codeList in lc.DefaultIfEmpty()
                                            where (string)t1["reference_id"] != null && (string)t1["reference_id"] != ""
                                            select new { id = t1["reference_id"] + "." + (string)t1["CodeId"], procedure_id = t1["reference_id"], ADA_code = (codeList == null) ? "0" : codeList["ADACode"], description = (codeList == null) ? "" : codeList["AbbrevDesc"], long_description = (codeList == null) ? "" : codeList["Description"], amount = ((string)t1["Amount"] == "") ? "0" : t1["Amount"], offset_value = t1["offsetValue"] })
                        .ToDataTable();
            // Only the initial sync writes the index keyed by procedure_id; a failure there is
            // logged and swallowed so the upload still runs.
            if (initialSync)
            {
                try
                {
                    SQLiteStorage.SaveIndex(Procedures_JOIN_ProcCodeList, "PROC_LOGIndex", new string[] { "procedure_id" });

                }
                catch (Exception e)
                {
                    Program.WriteLine("Error SaveIndex finalAppointments: " + e.Message, false, 5);
                }
            }
            //Write and send to server
            string syncStatus = null;
            // Success, No Results and a null status all record the sync time; the method returns
            // true whatever the status was.
            syncStatus = DatabaseTools.GenericReader(null, 500, "/api/pelnero/appointments/procedures", 0, false, true, "", Procedures_JOIN_ProcCodeList, "EZProcedures", office);
            if (syncStatus == "Success" || syncStatus == "No Results" || syncStatus == null)
            {
                Jobs.SyncSuccess.Sync("procedures", syncDate);
            }
            return true;
        }

    }

}
