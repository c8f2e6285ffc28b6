/*
 * Builds the list of historical appointments changed since a cutoff, attaches a JSON array of
 * procedures to each one, and uploads the result. Each appointment row's twenty code slots are
 * expanded into separate rows. Each slot is then resolved through one of two lookups: the
 * canonical procedure table by code, or the procedure log by procedure id, depending on the slot's
 * code type. The pieces are grouped back into one comma-joined procedure list per appointment.
 * When no appointment carries any code, the appointments are sent with empty procedure arrays
 * instead. A sync is recorded only when the upload response does not mention an error.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DrameTia.Jobs;
using DrameTia.Settings;
using static DrameTia.Database.DatabaseTools;
using static DrameTia.Database.ParseFile.ETL;
using static DrameTia.Program;

namespace DrameTia.Database.EzDental
{
     // / <summary>
    // / Heavily depends on the Dental_EZ.CS having run earlier, because that ParseTable with 
    // / the CS up gets all the ADA codes
    // / 
    // / </summary>
    class HistoricalData
    {
        /// <summary>
        /// Returns true after a successful upload and a recorded sync, and false when the response
        /// text contains "error". With initialSync set, it covers the last twenty months; otherwise
        /// it covers rows after Scheduling.LastUpdate. Both branches below produce the same eight
        /// columns, so the upload always receives one table shape.
        /// </summary>
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {

            // The office for the given clinic number, 1 by default, is passed along with the
            // upload so the data is sent under that office.
            Office currentOffice = Office.GetOffice(CurrentClinic);
            // Stamped once at the start of the run, before the long query, so the recorded sync
            // reference reflects when gathering began rather than when the upload finished.
            var UniqueRef = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Assigned in both branches of the row-count check, so it is never null by the time it
            // is logged and uploaded.
            DataTable endresult = null;


            // Bring all the data since the usual date we started sending

            DateTime SqInitialDate = DateTime.Now;
            // Twenty calendar months back from the current moment; a run in month 24 of some count
            // would use month 4 of that count, at the same day and time.
            SqInitialDate = SqInitialDate.AddMonths(-20);
            // Kept as a "yyyy-MM-dd HH:mm:ss" string because every filter below parses it back
            // with exactly that format.
            var MinDate = SqInitialDate.ToString("yyyy-MM-dd HH:mm:ss");

            if (initialSync == false)
            {
                // Scheduling.LastUpdate must follow the same "yyyy-MM-dd HH:mm:ss" pattern, or the
                // ParseExact calls in the filters throw. It is reparsed once per row inside each
                // filter.
                MinDate = Scheduling.LastUpdate;
            }

            // Rows with an empty Date are skipped first so ParseExact never sees them. A Date
            // parses to midnight and must be strictly later than MinDate, so a cutoff at 14:30 on
            // some day excludes that whole day's rows and starts with the next day. Each surviving
            // appointment fans out into twenty objects, one per CodeIdN/CodeTypeN slot, each
            // repeating the appointment's own fields.
            var FinalResults = DataQuickStore.appointments.AsEnumerable()
                .Where(t1 => !string.IsNullOrEmpty((string)t1["Date"]))
                .Where(t1 => DateTime.ParseExact((string)t1["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture) >
                             DateTime.ParseExact(MinDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                .SelectMany(row => new[]
                {
                    new
                    {
                        // Tag keeps the twenty slot objects of one appointment distinct in the
                        // first Distinct, even when two slots hold the same code. The second
                        // projection drops Tag, so identical slots then collapse. For example,
                        // slots 1 and 3 both holding code 5 with the same type end as one row.
                        // start_at is built only when Date plus a space plus Time exceeds 15
                        // characters. A ten-character Date with an empty Time gives 11 and yields
                        // "". A Time such as 9:05:00 PM is parsed with "h:mm:ss tt" and rewritten
                        // in 24-hour form as 21:05:00. Any Time longer than four characters must
                        // match that pattern, or ParseExact throws.
                        Tag = "1",
                        CodeId = row["CodeId1"],
                        CodeType = row["CodeType1"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "2",
                        CodeId = row["CodeId2"],
                        CodeType = row["CodeType2"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "3",
                        CodeId = row["CodeId3"],
                        CodeType = row["CodeType3"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "4",
                        CodeId = row["CodeId4"],
                        CodeType = row["CodeType4"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "5",
                        CodeId = row["CodeId5"],
                        CodeType = row["CodeType5"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "6",
                        CodeId = row["CodeId6"],
                        CodeType = row["CodeType6"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "7",
                        CodeId = row["CodeId7"],
                        CodeType = row["CodeType7"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "8",
                        CodeId = row["CodeId8"],
                        CodeType = row["CodeType8"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "9",
                        CodeId = row["CodeId9"],
                        CodeType = row["CodeType9"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "10",
                        CodeId = row["CodeId10"],
                        CodeType = row["CodeType10"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "11",
                        CodeId = row["CodeId11"],
                        CodeType = row["CodeType11"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "12",
                        CodeId = row["CodeId12"],
                        CodeType = row["CodeType12"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "13",
                        CodeId = row["CodeId13"],
                        CodeType = row["CodeType13"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "14",
                        CodeId = row["CodeId14"],
                        CodeType = row["CodeType14"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "15",
                        CodeId = row["CodeId15"],
                        CodeType = row["CodeType15"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "16",
                        CodeId = row["CodeId16"],
                        CodeType = row["CodeType16"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "17",
                        CodeId = row["CodeId17"],
                        CodeType = row["CodeType17"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "18",
                        CodeId = row["CodeId18"],
                        CodeType = row["CodeType18"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "19",
                        CodeId = row["CodeId19"],
                        CodeType = row["CodeType19"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    },
                    new
                    {
                        Tag = "20",
                        CodeId = row["CodeId20"],
                        CodeType = row["CodeType20"],
                        reference_id = row["AppointmentId"],
                        appointment_length = row["AppointLen"],
                        total_fee = row["Amount"],
                        patid = row["PatientId"],
                        reference_status = row["Status"],
                        start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                        provider_reference_id = row["ProviderId"]
                    }
                })
                .Distinct().ToDataTable().AsEnumerable().Where(t1 => t1["CodeId"].ToString() != "0").Where(t1 => t1["CodeId"].ToString() != "").Where(t1 => !string.IsNullOrEmpty(t1["CodeId"].ToString()))
                .Select(t1 => new
                {
                    CodeId = t1["CodeId"],
                    CodeType = t1["CodeType"],
                    reference_id = t1["reference_id"],
                    appointment_length = t1["appointment_length"],
                    total_fee = t1["total_fee"],
                    patid = t1["patid"],
                    reference_status = t1["reference_status"],
                    start_at = t1["start_at"],
                    provider_reference_id = t1["provider_reference_id"]
                }).Distinct().ToDataTable();

            // Zero rows here means no appointment in range has a usable code in any slot. The else
            // branch then rebuilds the appointments without the slot expansion.
            if (FinalResults.Rows.Count > 0)
            {
                // The procedure log rows supply per-procedure amounts, which end up as
                // procedure_fee in the JSON fragments.
                var Procedurelog = DataQuickStore.proclog;

                // Columns read from this table are CodeId, ADACode, Description and Category. A
                // missing column throws when the rows are projected below.
                var CanonicalProcedures = ParseTable("PROC_CO2");

                // Holds one "code row" per canonical code. CodeId is set, the JSON fragment sits
                // in procedures with an empty fee, and both reference ids are blank. is_hygiene is
                // "1" only when Category is "2". A code with ADACode X and Category 2 becomes
                // {"code":"X","description":"…","procedure_fee":"","is_hygiene":"1"}. The fragment
                // is built by string concatenation, so Description is inserted as-is.
                var CanonicalProcedures2 = CanonicalProcedures.AsEnumerable().Select(t1 => new
                {
                    procedure_reference_id = "",
                    CodeId = t1["CodeId"].ToString(),
                    appointment_reference_id = "",
                    procedures = "{\"code\":\"" + t1["ADACode"] + "\",\"description\":\"" + t1["Description"] + "\",\"procedure_fee\":\"\",\"is_hygiene\":\"" + (t1["Category"].ToString() == "2" ? "1" : "0") + "\"}"
                }).ToDataTable();


                // Holds one "log row" per procedure-log entry dated after MinDate with a nonzero
                // ProcCodeId. The GroupJoin followed by SelectMany over the matches, with no
                // DefaultIfEmpty, acts as an inner join. Log entries whose code is absent from the
                // canonical table drop out. The columns are reused: procedure_reference_id carries
                // ProcedureId, and the JSON with the logged Amount as fee sits in
                // appointment_reference_id. CodeId and procedures stay empty.
                var HygFilterX = Procedurelog.AsEnumerable()
                            .Where(t1 => !string.IsNullOrEmpty((string)t1["Date"]))
                            .Where(t1 => DateTime.ParseExact((string)t1["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture) >
                             DateTime.ParseExact(MinDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                            .Where(t1 => (string)t1["ProcCodeId"] != "0")
                            .GroupJoin(CanonicalProcedures.AsEnumerable(), t1 => (string)t1["ProcCodeId"], CodeNames => (string)CodeNames["CodeId"], (t1, lc) => new { t1, lc })
                            .SelectMany(b => b.lc, (b, oj) => new
                            {
                                procedure_reference_id = b.t1["ProcedureId"].ToString(),
                                CodeId = "",
                                appointment_reference_id = "{\"code\":\"" + oj["ADACode"] + "\",\"description\":\"" + oj["Description"] + "\",\"procedure_fee\":\"" + b.t1["Amount"] + "\",\"is_hygiene\":\"" + (oj["Category"].ToString() == "2" ? "1" : "0") + "\"}",
                                procedures = ""
                            }).ToDataTable();
                // Both tables have the same four columns, so the log rows are appended after the
                // code rows. The lookups below then tell them apart only by which key column is
                // filled.
                CanonicalProcedures2.Merge(HygFilterX);


                // Left join of each appointment slot on CodeId. Only code rows can match, because
                // log rows have an empty CodeId and slots with empty CodeId were already removed.
                // For a CodeType "1" slot, a code row's appointment_reference_id is blank, so the
                // result is "". Other types get the code row's JSON without a fee. An unmatched
                // slot also yields "".
                var HygFilterStep2X = FinalResults.AsEnumerable()
              .GroupJoin(CanonicalProcedures2.AsEnumerable().DefaultIfEmpty(), t1 => (string)t1["CodeId"], t3 => (string)t3["CodeId"], (t1, joinedT)
                  => new { t1, joinedT })
                    .SelectMany(b => b.joinedT.DefaultIfEmpty(), (b, oj) => new
                    {
                        reference_id = b.t1["reference_id"],
                        patient_reference_id = b.t1["patid"],
                        provider_reference_id = b.t1["provider_reference_id"],
                        reference_status = b.t1["reference_status"],
                        start_at = b.t1["start_at"],
                        appointment_length = b.t1["appointment_length"],
                        total_fee = b.t1["total_fee"],
                        procedures = oj == null ? "" : (string)b.t1["CodeType"] == "1" ? oj["appointment_reference_id"] : oj["procedures"],
                    }).Distinct().ToDataTable();



                // Left join of each slot on procedure_reference_id, treating the slot's CodeId as
                // a procedure-log id. Only log rows can match here. A CodeType "1" slot takes the
                // log row's JSON, which includes the fee. Other types read the log row's blank
                // procedures and get "". Together with the join above, each slot ends with at most
                // one non-empty fragment and one or more empty ones.
                var HygFilterStep2Y = FinalResults.AsEnumerable()
              .GroupJoin(CanonicalProcedures2.AsEnumerable().DefaultIfEmpty(), t1 => (string)t1["CodeId"], t3 => (string)t3["procedure_reference_id"], (t1, joinedT)
                  => new { t1, joinedT })
                    .SelectMany(b => b.joinedT.DefaultIfEmpty(), (b, oj) => new
                    {
                        reference_id = b.t1["reference_id"],
                        patient_reference_id = b.t1["patid"],
                        provider_reference_id = b.t1["provider_reference_id"],
                        reference_status = b.t1["reference_status"],
                        start_at = b.t1["start_at"],
                        appointment_length = b.t1["appointment_length"],
                        total_fee = b.t1["total_fee"],
                        procedures = oj == null ? "" : (string)b.t1["CodeType"] == "1" ? oj["procedures"] : oj["appointment_reference_id"],
                    }).Distinct().ToDataTable();

                // Appends the log-based results to the code-based ones. The table can then hold
                // several rows per appointment, many with an empty procedures value.
                HygFilterStep2X.Merge(HygFilterStep2Y);

                // Groups by appointment and comma-joins every fragment, empty ones included. For
                // example, fragments "", A, "", B join to ",A,,B". That string is cleaned when the
                // final rows are built.
                var Appointments2Send = HygFilterStep2X.AsEnumerable().GroupBy(g => g["reference_id"]).Select(
                                                                            s => new
                                                                            {
                                                                                reference_id = s.Key,
                                                                                procedures = string.Join(",", s.Select(ss => ss["procedures"]))
                                                                            }).Distinct().ToDataTable();

             // Each merged row is matched to its appointment's joined fragments, and rows whose
             // patient id is "0" are dropped. The per-slot procedures column is not projected, so
             // the final Distinct reduces each appointment to one row when its other fields agree.
             // Cleaning turns ",A,,B" into ",A,B" by replacing doubled commas. The regex then
             // strips a leading or trailing comma, leaving "A,B", which is wrapped as "[A,B]".
             // procedures stays null only when no group matched.
             endresult = HygFilterStep2X.AsEnumerable()
                             .GroupJoin(Appointments2Send.AsEnumerable().DefaultIfEmpty(), t1 => (string)t1["reference_id"], t3 => (string)t3["reference_id"], (t1, joinedT)
                                 => new { t1, joinedT })
                                   .SelectMany(b => b.joinedT.DefaultIfEmpty(), (b, oj) => new
                                       {
                                           b, oj
                                       })
                                   .Where(t1 => t1.b.t1["patient_reference_id"].ToString() != "0").Select(b => new
                                                                                                                {
                                                                                                                    reference_id = b.b.t1["reference_id"],
                                                                                                                    patid = b.b.t1["patient_reference_id"],
                                                                                                                    provider_reference_id = b.b.t1["provider_reference_id"],
                                                                                                                    reference_status = b.b.t1["reference_status"],
                                                                                                                    start_at = b.b.t1["start_at"],
                                                                                                                    appointment_length = b.b.t1["appointment_length"],
                                                                                                                    total_fee = b.b.t1["total_fee"],
                                                                                                                    procedures = b.oj == null ? null : "[" + Regex.Replace(b.oj["procedures"].ToString().Replace(",,", ","), @"(^,)|(,$)", string.Empty) + "]"

                                                                                                                }).Distinct().ToDataTable();


            }
            else
            {
                // Uses the same Date filter as the expansion above, but emits one object per
                // appointment. Distinct removes repeated appointment rows, patient id "0" is
                // excluded, and every appointment gets the literal "[]".
                endresult = DataQuickStore.appointments.AsEnumerable()
                    .Where(t1 => !string.IsNullOrEmpty((string)t1["Date"]))
                    .Where(t1 => DateTime.ParseExact((string)t1["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture) >
                                 DateTime.ParseExact(MinDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                    .SelectMany(row => new[]
                    {
                        new
                        {
                            // The field is named patient_reference_id here and renamed to patid in
                            // the projection below. That gives both branches the same final column
                            // names.
                            reference_id = row["AppointmentId"],
                            appointment_length = row["AppointLen"],
                            total_fee = row["Amount"],
                            patient_reference_id = row["PatientId"],
                            reference_status = row["Status"],
                            start_at = ((string)row["Date"] + " " + (string)row["Time"]).Length > 15 ? DateTime.ParseExact(((string)row["Date"] + " " + (string)row["Time"]), "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "",
                            provider_reference_id = row["ProviderId"]
                        }
                    })
                    .Distinct().ToDataTable().AsEnumerable()
                    .Where(t1 => t1["patient_reference_id"].ToString() != "0")
                    .Select(t1 => new
                    {
                        reference_id = t1["reference_id"],
                        patid = t1["patient_reference_id"],
                        provider_reference_id = t1["provider_reference_id"],
                        reference_status = t1["reference_status"],
                        start_at = t1["start_at"],
                        appointment_length = t1["appointment_length"],
                        total_fee = t1["total_fee"],
                        procedures = "[]"
                    }).Distinct().ToDataTable();
            }

            // Logs the count of rows about to be uploaded; in the coded branch, this is after the
            // per-appointment collapse.
            Program.WriteLine("Performed: FinalResults, Count: " + endresult.Rows.Count, false, 8);

            // The table, the office and the "/api/practicemanagement/historical_appointments" path
            // go to the shared reader, which returns a response string.
            var response = DatabaseTools.GenericReader(null, 500,
                                                   "/api/practicemanagement/historical_appointments",
                                                   0, false, true, "", endresult,
                                                   "EZHistoricalData", currentOffice, null, "NA");

            // The check is a lower-cased substring search, so "error" anywhere in the response, in
            // any letter case, counts as a failed upload.
            if (response.ToLower().Contains("error"))
            {
                // Returning here skips the sync record, so the run does not record a sync for this
                // upload.
                return false;
            }
            // Records the historical_appointments sync under the reference taken at the start of
            // the run.
            SyncSuccess.Sync("historical_appointments", UniqueRef, 0, 0, 1);
            return true;
        }
    }
}
