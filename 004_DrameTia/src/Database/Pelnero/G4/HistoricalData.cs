/*
 * Builds the historical appointment upload from cached appointment rows. The rows are cut to a
 * date window, fanned out per code slot, and matched against a parsed code table and a procedure
 * log. They are then folded back to one row per appointment, each carrying a JSON array of
 * procedure objects. GetAppointments does all of it in one pass of in-memory DataTable queries,
 * reading shared state from DataQuickStore (appointments, proclog, PatientIdList) and from
 * Scheduling.LastUpdate. The result, limited to patients in PatientIdList, goes through
 * DatabaseTools.GenericReader, and the sync stamp is written only when the response text holds no
 * "error".
 */
using MySql.Data.MySqlClient;
using DrameTia.Jobs;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DrameTia.Database.Pelnero.G4
{
    /// <summary>
    /// Has one static entry point and no fields; everything it reads comes from DataQuickStore,
    /// Scheduling and the parsed code table.
    /// </summary>
    class HistoricalData
    {

        /// <summary>
        /// Returns false when the appointment cache is null or the upload response contains
        /// "error", and true after the stamp is written. initialSync only picks the lower date
        /// bound. Exceptions from ParseExact or from the casts are not caught here, so a malformed
        /// Date, Time or LastUpdate ends the call with an exception rather than false.
        /// </summary>
        public static bool GetAppointments(bool initialSync = false)
        {
            string now;

            // Captured before any data is read, so SyncSuccess.Sync at the end records the start
            // time of this run, not its finish time.
            now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Checked before anything else. With no cached appointments, nothing is sent and no
            // stamp is written.
            if (DataQuickStore.appointments == null) { return false; }

            string MinDate;

            // Initial window reaches 20 months back from now. Only its date part is used by the
            // filters below, so the time of day is dropped.
            MinDate = (DateTime.Now.AddMonths(-20)).ToString("yyyy-MM-dd HH:mm:ss");

            if (initialSync == false)
            {
                // Incremental runs take the last update instead. Every filter re-parses this
                // string with the exact pattern "yyyy-MM-dd HH:mm:ss", so any other shape throws
                // FormatException once the queries execute.
                MinDate = Scheduling.LastUpdate;
            }

            // Each appointment row fans out into 20 rows, one per code slot, and all other fields
            // are copied into each. start_at is built only when Date, a space and Time together
            // exceed 15 characters. A blank Time gives 11 characters and an empty start_at.
            // "2000-01-02 9:05:00 AM" becomes "2000-01-02 09:05:00". The Date filter compares a
            // midnight date with MinDate's day, so appointments on MinDate's own day are kept.
            // Status 100 rows are never sent. Slots whose CodeId is blank or "0" are dropped after
            // the fan-out. CodeIndex is then removed and Distinct runs again, so the same code in two
            // slots of one appointment leaves one row.
            DataTable appointments = DataQuickStore.appointments.AsEnumerable()
                .Where(t1 => !string.IsNullOrEmpty((string)t1["Date"]))
                .Where(t1 => DateTime.ParseExact((string)t1["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture) >= DateTime.ParseExact(MinDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).Date)
                .Where(t1 => Convert.ToInt32(t1["Status"]) != 100) // if 100, dont sync.
                .SelectMany(row => new[]
                {
	                new { CodeIndex = "1", CodeId = row["CodeId1"], CodeType = row["CodeType1"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "2", CodeId = row["CodeId2"], CodeType = row["CodeType2"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "3", CodeId = row["CodeId3"], CodeType = row["CodeType3"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "4", CodeId = row["CodeId4"], CodeType = row["CodeType4"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "5", CodeId = row["CodeId5"], CodeType = row["CodeType5"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "6", CodeId = row["CodeId6"], CodeType = row["CodeType6"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "7", CodeId = row["CodeId7"], CodeType = row["CodeType7"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "8", CodeId = row["CodeId8"], CodeType = row["CodeType8"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "9", CodeId = row["CodeId9"], CodeType = row["CodeType9"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "10", CodeId = row["CodeId10"], CodeType = row["CodeType10"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "11", CodeId = row["CodeId11"], CodeType = row["CodeType11"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "12", CodeId = row["CodeId12"], CodeType = row["CodeType12"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "13", CodeId = row["CodeId13"], CodeType = row["CodeType13"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "14", CodeId = row["CodeId14"], CodeType = row["CodeType14"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "15", CodeId = row["CodeId15"], CodeType = row["CodeType15"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "16", CodeId = row["CodeId16"], CodeType = row["CodeType16"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "17", CodeId = row["CodeId17"], CodeType = row["CodeType17"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "18", CodeId = row["CodeId18"], CodeType = row["CodeType18"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "19", CodeId = row["CodeId19"], CodeType = row["CodeType19"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] },
	                new { CodeIndex = "20", CodeId = row["CodeId20"], CodeType = row["CodeType20"], reference_id = row["AppointmentId"], appointment_length = row["AppointLen"], total_fee = row["Amount"], patid = row["PatientId"], reference_status = row["Status"], start_at = ((string)row["Date"] + " " + (string)row["Time"]).ToString().Length > 15 ? DateTime.ParseExact((string)row["Date"] + " " + (string)row["Time"], "yyyy-MM-dd h:mm:ss tt", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : "", provider_reference_id = row["ProviderId"] }
                })
                .Distinct().ToDataTable().AsEnumerable()
                .Where(t1 => t1["CodeId"].ToString() != "0") // value '' is 0 codes, value '0' is codeid 0
                .Where(t1 => t1["CodeId"].ToString() != "")
                .Where(t1 => !string.IsNullOrEmpty(t1["CodeId"].ToString()))
                .Select(t1 => new { CodeId = t1["CodeId"], CodeType = t1["CodeType"], reference_id = t1["reference_id"], appointment_length = t1["appointment_length"], total_fee = t1["total_fee"], patid = t1["patid"], reference_status = t1["reference_status"], start_at = t1["start_at"], provider_reference_id = t1["provider_reference_id"] }).Distinct().ToDataTable();

            // Table parsed by ETL.ParseTable on each call and used as the code table. The queries
            // below read its CodeId, ADACode, Description and Category columns.
            DataTable procedures = DrameTia.Database.ParseFile.ETL.ParseTable("PROC_CO2");
            // Log entries from the same date window, one JSON object per entry, with procedure_fee
            // taken from the log's Amount. The group join followed by a plain from clause acts as
            // an inner join. Entries whose ProcCodeId has no row in the code table are therefore
            // dropped, as are entries with ProcCodeId "0" or an empty Date.
            DataTable ProcedureCodes = (from t1 in DataQuickStore.proclog.AsEnumerable()
                                        .Where(t1 => !string.IsNullOrEmpty((string)t1["Date"]))
                                        .Where(t1 => DateTime.ParseExact((string)t1["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture) >= DateTime.ParseExact(MinDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).Date)
                                        .Where(t1 => (string)t1["ProcCodeId"] != "0")
                                        join CodeNames in procedures.AsEnumerable()
                                        on (string)t1["ProcCodeId"] equals (string)CodeNames["CodeId"] into lc
                                        from oj in lc
                                        select new
                                        {
                                            // Log rows are keyed by ProcedureId with CodeId left
                                            // empty, and carry their JSON in procedures; the two
                                            // later joins rely on this to tell them apart from
                                            // code table rows.
                                            ProcedureId = t1["ProcedureId"].ToString(),
                                            CodeId = "",
                                            procedures = "{\"code\":\"" + oj["ADACode"].ToString() + "\",\"description\":" + Newtonsoft.Json.JsonConvert.ToString(oj["Description"].ToString()) + ",\"procedure_fee\":\"" + t1["Amount"].ToString() + "\",\"is_hygiene\":\"" + (oj["Category"].ToString() == "2" ? 1 : 0).ToString() + "\"}",
                                            procedures0 = ""
                                        }).ToDataTable();

            // One row per code table entry, keyed by CodeId with ProcedureId empty, carrying a
            // JSON object in procedures0 whose procedure_fee is blank. is_hygiene is "1" when
            // Category is "2" and "0" otherwise, the same rule as for log rows.
            // JsonConvert.ToString adds the quotes and escapes the description, so a description
            // containing quotes still yields valid JSON.
            DataTable ProcedureCodes2 = procedures.AsEnumerable()
                                        .Select(t1 => new { ProcedureId = "", CodeId = t1["CodeId"].ToString(), procedures = "", procedures0 = "{\"code\":\"" + t1["ADACode"].ToString() + "\",\"description\":" + Newtonsoft.Json.JsonConvert.ToString(t1["Description"].ToString()) + ",\"procedure_fee\":\"\",\"is_hygiene\":\"" + (t1["Category"].ToString() == "2" ? 1 : 0).ToString() + "\"}" })
                                        .ToDataTable();
            // Merge appends the log rows to the code table rows, so one lookup table now holds
            // both kinds: code rows with ProcedureId empty and log rows with CodeId empty. Both
            // projections declare the same four properties, ProcedureId, CodeId, procedures and
            // procedures0.
            ProcedureCodes2.Merge(ProcedureCodes);

            // Left join on CodeId. Appointment CodeIds are never empty after the earlier filters,
            // so only code table rows can match here. A CodeType other than "1" takes the code's
            // procedures0 object; CodeType "1" takes procedures, which is empty on code rows. A
            // slot with no match keeps its row with an empty procedures value.
            DataTable appointments2 = (from t1 in appointments.AsEnumerable()
                                       join t3 in ProcedureCodes2.AsEnumerable().DefaultIfEmpty()
                                       on (string)t1["CodeId"] equals (string)t3["CodeId"] into joinedT
                                       from oj in joinedT.DefaultIfEmpty()
                                       select new
                                       {
                                           // CodeId and CodeType are not projected, so after
                                           // Distinct, slots of one appointment that produced the
                                           // same procedures value collapse into one row.
                                           reference_id = t1["reference_id"],
                                           patient_reference_id = t1["patid"],
                                           provider_reference_id = t1["provider_reference_id"],
                                           reference_status = t1["reference_status"],
                                           start_at = t1["start_at"],
                                           appointment_length = t1["appointment_length"],
                                           total_fee = t1["total_fee"],
                                           procedures = (oj == null ? "" : (string)t1["CodeType"] == "1" ? oj["procedures"] : oj["procedures0"]),
                                       }).Distinct().ToDataTable();

            // Second left join, matching the appointment CodeId against ProcedureId, so only log
            // rows can match. The branches are swapped here: a CodeType other than "1" takes the
            // log's procedures object, while CodeType "1" takes procedures0, which is empty on log
            // rows. Example: a slot with CodeType "2" and CodeId "45" gets the code table object
            // for code 45 from the first join and the object of log entry 45 from this one. With
            // CodeType "1", both joins give an empty string.
            DataTable appointments22 = (from t1 in appointments.AsEnumerable()
                                        join t3 in ProcedureCodes2.AsEnumerable().DefaultIfEmpty()
                                        on (string)t1["CodeId"] equals (string)t3["ProcedureId"] into joinedT
                                        from oj in joinedT.DefaultIfEmpty()
                                        select new
                                        {
                                            reference_id = t1["reference_id"],
                                            patient_reference_id = t1["patid"],
                                            provider_reference_id = t1["provider_reference_id"],
                                            reference_status = t1["reference_status"],
                                            start_at = t1["start_at"],
                                            appointment_length = t1["appointment_length"],
                                            total_fee = t1["total_fee"],
                                            procedures = (oj == null ? "" : (string)t1["CodeType"] == "1" ? oj["procedures0"] : oj["procedures"]),
                                        }).Distinct().ToDataTable();

            // Appends the second join's rows, so every code slot is now represented in both result
            // sets and many rows carry an empty procedures value. Duplicates across the two sets
            // are not removed here; the empty entries are cleaned up when the arrays are built.
            appointments2.Merge(appointments22);

            // Joins every procedures value of one appointment with commas, empty ones included.
            // Example: values "{A}", "" and "{B}" give "{A},,{B}".
            DataTable FinalResults2 = appointments2.AsEnumerable()
                                      .GroupBy(g => g["reference_id"])
                                      .Select(s => new
                                      {
                                          reference_id = s.Key,
                                          procedures = string.Join(",", s.Select(ss => ss["procedures"]))
                                      }).Distinct().ToDataTable();

                  // Puts the joined string back on every row of its appointment. The inner Replace
                  // collapses runs of commas, the outer one trims a leading or trailing comma, and
                  // the result is wrapped in brackets. So "{A},,{B}" becomes "[{A},{B}]", and a
                  // group of only empty values such as "," becomes "[]". Rows built from one
                  // appointment record now hold equal values, so Distinct leaves one row per
                  // appointment.
                  DataTable FinalResults = (from p in appointments2.AsEnumerable()
                                            join t3 in FinalResults2.AsEnumerable().DefaultIfEmpty()
                                            on (string)p["reference_id"] equals (string)t3["reference_id"] into joinedT
                                            from b in joinedT.DefaultIfEmpty()
                                            select new
                                            {
                                                reference_id = p["reference_id"],
                                                patient_reference_id = p["patient_reference_id"],
                                                provider_reference_id = p["provider_reference_id"],
                                                reference_status = p["reference_status"],
                                                start_at = p["start_at"],
                                                appointment_length = p["appointment_length"],
                                                total_fee = p["total_fee"],
                                                procedures = (b == null ? null : "[" + Regex.Replace(Regex.Replace(b["procedures"].ToString(), ",{2,}", ","), "(^,)|(,$)", string.Empty) + "]"),
                                            }).Distinct().ToDataTable();
                  
                   // Inner join that keeps only appointments whose patient_reference_id appears in
                   // PatientIdList. The selector returns the appointment DataRow itself, and
                   // Distinct compares DataRow references, so a patient listed more than once does
                   // not duplicate the row.
                   DataTable FinalResults3 = DataQuickStore.PatientIdList.AsEnumerable().Join(FinalResults.AsEnumerable(),
                         t1 => (string)t1["PatientId"],
                         t2 => (string)t2["patient_reference_id"],
                         (t1, t2) => t2
                                ).Distinct().ToDataTable();


            // The logged count is taken after the patient filter, so it can be lower than the
            // number of appointments read.
            Program.WriteLine("Performed: FinalResults, Count: " + FinalResults3.Rows.Count);

            // Sends the final table to the historical appointments endpoint. The response text is
            // lower-cased before the check, so "Error" or "ERROR" anywhere in it also counts as
            // failure and leaves the stamp unwritten.
            if (DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/historical_appointments", 0, false, true, "", FinalResults3).ToLower().Contains("error")) { return false; }
            // Records the start time captured at entry under "historical_appointments", reached
            // only when the upload reported no error.
            SyncSuccess.Sync("historical_appointments", now);
            return true;
        }

    }
}
