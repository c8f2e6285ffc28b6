/*
 * Builds procedure rows for appointments, hands them to an upload call, and then records the sync
 * as successful. It reads procedure log entries, a parsed code table and the appointment rows held
 * in DataQuickStore. Each appointment is flattened into one row per code slot, and each slot value
 * is resolved either through the log or directly against the code table. The result is then
 * narrowed to appointments listed in DataQuickStore.ApptIdList. An initial sync takes appointments
 * dated within the last 36 months, while other runs take those modified after a date five days
 * before PridaNor.TimeDate.LastUpdate.Date().
 */
using System;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using System.Globalization;

namespace DrameTia.Database.Pelnero.G4
{
    /// <summary>
    /// Holds only the static GetProcedures routine, and it keeps no state between calls.
    /// </summary>
    class Procedures
    {
        /// <summary>
        /// Returns false only when DataQuickStore.proclog is null, and true for every other run
        /// that finishes, whatever the upload reports; initialSync true switches the appointment
        /// filter from the modified-date window to the 36-month date window.
        /// </summary>
        public static bool GetProcedures(bool initialSync = false)
        {
            // Taken before any work so the sync record carries this run's start, as local time in
            // yyyy-MM-dd HH:mm:ss form.
            string syncStartTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        
            // Without the log no slot can be resolved, so the run stops here before building
            // anything, and no sync success is recorded.
            if(DataQuickStore.proclog == null)
            {
                return false;
            }
            // The inner query runs at once: log rows with an empty Date are dropped and the rest
            // are copied into a new table. The outer filter that drops ProcCodeId "0" is deferred
            // and runs when the join below enumerates it.
            EnumerableRowCollection<DataRow> procLogInfoBuild =
                (from t1 in (from t1 in DataQuickStore.proclog.AsEnumerable()
                             where !String.IsNullOrEmpty((string)t1["Date"])
                             select new
                             {
                                 ProcedureId = t1["ProcedureId"],
                                 ProcCodeId = t1["ProcCodeId"],
                                 Amount = t1["Amount"],
                                 Date = t1["Date"]
                             }).ToDataTable().AsEnumerable()
                 where (string)t1["ProcCodeId"] != "0"
                 select t1);

            // Lookup of code details by CodeId; the single-item SelectMany is a plain projection.
            // Distinct drops rows whose four values are all equal, but two rows that share a
            // CodeId with different details both stay and will both match in the later join.
            DataTable ProcCodeIds =
                (((from t1 in
                       DrameTia.Database.ParseFile.ETL.ParseTable("PROC_CO2").AsEnumerable()
                   select new { t1 }).SelectMany(t1 => new[] { new {
                            CodeId = t1.t1["CodeId"],
                            ADACode = t1.t1["ADACode"],
                            AbbrevDesc = t1.t1["AbbrevDesc"],
                            Description = t1.t1["Description"]
                       }})).Distinct().ToDataTable());

            // Set in both branches below. Each qualifying appointment becomes 20 rows, one per
            // CodeIdN/CodeTypeN slot, and each row carries the appointment and patient ids plus
            // the slot number in row.
            DataTable ProcCodeApptIds = null;

            if (initialSync == true)
            {
                // The Where filters run in order for each row, so empty Date, CreatedDate,
                // AppointmentId and PatientId values are rejected before ParseExact sees Date. A
                // Date not in yyyy-MM-dd form throws FormatException and ends the run. The day
                // exactly 36 months back is excluded, because its midnight is earlier than that
                // day at the current time.
                ProcCodeApptIds =
                    ((from t1 in
                          DataQuickStore.appointments.AsEnumerable()
                             .Where(t1 => (string)t1["Date"] != "")
                             .Where(t1 => (string)t1["CreatedDate"] != "")
                             .Where(t1 => t1["AppointmentId"] != null)
                             .Where(t1 => (string)t1["AppointmentId"] != "")
                             .Where(t1 => t1["PatientId"] != null)
                             .Where(t1 => (string)t1["PatientId"] != "")
                             .Where(t1 => DateTime.ParseExact((string)t1["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture) > System.DateTime.Now.AddMonths(-36))
                      select new { t1 }).SelectMany(t1 => new[] {
                            new { row = "1", CodeId = t1.t1["CodeId1"], CodeType = t1.t1["CodeType1"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "2", CodeId = t1.t1["CodeId2"], CodeType = t1.t1["CodeType2"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "3", CodeId = t1.t1["CodeId3"], CodeType = t1.t1["CodeType3"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "4", CodeId = t1.t1["CodeId4"], CodeType = t1.t1["CodeType4"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "5", CodeId = t1.t1["CodeId5"], CodeType = t1.t1["CodeType5"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "6", CodeId = t1.t1["CodeId6"], CodeType = t1.t1["CodeType6"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "7", CodeId = t1.t1["CodeId7"], CodeType = t1.t1["CodeType7"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "8", CodeId = t1.t1["CodeId8"], CodeType = t1.t1["CodeType8"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "9", CodeId = t1.t1["CodeId9"], CodeType = t1.t1["CodeType9"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "10", CodeId = t1.t1["CodeId10"], CodeType = t1.t1["CodeType10"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "11", CodeId = t1.t1["CodeId11"], CodeType = t1.t1["CodeType11"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "12", CodeId = t1.t1["CodeId12"], CodeType = t1.t1["CodeType12"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "13", CodeId = t1.t1["CodeId13"], CodeType = t1.t1["CodeType13"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "14", CodeId = t1.t1["CodeId14"], CodeType = t1.t1["CodeType14"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "15", CodeId = t1.t1["CodeId15"], CodeType = t1.t1["CodeType15"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "16", CodeId = t1.t1["CodeId16"], CodeType = t1.t1["CodeType16"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "17", CodeId = t1.t1["CodeId17"], CodeType = t1.t1["CodeType17"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "18", CodeId = t1.t1["CodeId18"], CodeType = t1.t1["CodeType18"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "19", CodeId = t1.t1["CodeId19"], CodeType = t1.t1["CodeType19"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "20", CodeId = t1.t1["CodeId20"], CodeType = t1.t1["CodeType20"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]}
                         }
                  )).ToDataTable();
            }
            else
            {
                // Same filters as the initial sync, plus a non-empty ModifiedDate. That date must
                // parse as yyyy-MM-dd and fall strictly after five days before the last-update
                // date, so appointments modified in those five days are picked up again on every
                // run.
                ProcCodeApptIds =
                    ((from t1 in
                          DataQuickStore.appointments.AsEnumerable()
                             .Where(t1 => (string)t1["Date"] != "")
                             .Where(t1 => (string)t1["CreatedDate"] != "")
                             .Where(t1 => t1["AppointmentId"] != null)
                             .Where(t1 => (string)t1["AppointmentId"] != "")
                             .Where(t1 => t1["PatientId"] != null)
                             .Where(t1 => (string)t1["PatientId"] != "")
                             .Where(t1 => (string)t1["ModifiedDate"] != "")
                             .Where(t1 => DateTime.ParseExact((string)t1["ModifiedDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture) > PridaNor.TimeDate.LastUpdate.Date().AddDays(-5))
                      select new { t1 }).SelectMany(t1 => new[] { 
                            new { row = "1", CodeId = t1.t1["CodeId1"], CodeType = t1.t1["CodeType1"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "2", CodeId = t1.t1["CodeId2"], CodeType = t1.t1["CodeType2"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "3", CodeId = t1.t1["CodeId3"], CodeType = t1.t1["CodeType3"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "4", CodeId = t1.t1["CodeId4"], CodeType = t1.t1["CodeType4"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "5", CodeId = t1.t1["CodeId5"], CodeType = t1.t1["CodeType5"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "6", CodeId = t1.t1["CodeId6"], CodeType = t1.t1["CodeType6"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "7", CodeId = t1.t1["CodeId7"], CodeType = t1.t1["CodeType7"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "8", CodeId = t1.t1["CodeId8"], CodeType = t1.t1["CodeType8"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "9", CodeId = t1.t1["CodeId9"], CodeType = t1.t1["CodeType9"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "10", CodeId = t1.t1["CodeId10"], CodeType = t1.t1["CodeType10"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "11", CodeId = t1.t1["CodeId11"], CodeType = t1.t1["CodeType11"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "12", CodeId = t1.t1["CodeId12"], CodeType = t1.t1["CodeType12"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "13", CodeId = t1.t1["CodeId13"], CodeType = t1.t1["CodeType13"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "14", CodeId = t1.t1["CodeId14"], CodeType = t1.t1["CodeType14"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "15", CodeId = t1.t1["CodeId15"], CodeType = t1.t1["CodeType15"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "16", CodeId = t1.t1["CodeId16"], CodeType = t1.t1["CodeType16"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "17", CodeId = t1.t1["CodeId17"], CodeType = t1.t1["CodeType17"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "18", CodeId = t1.t1["CodeId18"], CodeType = t1.t1["CodeType18"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "19", CodeId = t1.t1["CodeId19"], CodeType = t1.t1["CodeType19"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]},
                            new { row = "20", CodeId = t1.t1["CodeId20"], CodeType = t1.t1["CodeType20"], reference_id = t1.t1["AppointmentId"], patient_reference_id = t1.t1["PatientId"]}
                         }
                  )).ToDataTable();

            }


            // Stays "RowCheck" when nothing is sent, and that still counts as a successful sync
            // further down.
            string status = "RowCheck";
            // Each qualifying appointment adds exactly 20 rows, so the count is 0 or a multiple of
            // 20, and this test passes as soon as one appointment qualifies.
            if (ProcCodeApptIds.Rows.Count > 1)
            {
                // CodeType "1" slots: their value is looked up as a ProcedureId in the log below.
                // Slots whose value is "0" or that have no patient are dropped here and in the
                // next table, and slots whose CodeType is neither "0" nor "1" reach neither table.
                DataTable ProcIdsWithCodes = (from t1 in ProcCodeApptIds.AsEnumerable()
                where (string)t1["CodeType"] == "1"
                where (string)t1["CodeId"] != "0"
                where !String.IsNullOrEmpty((string)t1["patient_reference_id"])
                select new
                {
                    reference_id = t1["reference_id"],
                    CodeId = t1["CodeId"],
                    Amount = "",
                    patient_reference_id = t1["patient_reference_id"]
                }).ToDataTable();

                // CodeType "0" slots already hold a code id and skip the log lookup. Their Amount
                // stays empty here and becomes "0" in the final projection.
                DataTable ProcIDsWithNoCodes = (from t1 in ProcCodeApptIds.AsEnumerable()
                where (string)t1["CodeType"] == "0"
                where (string)t1["CodeId"] != "0"
                where !String.IsNullOrEmpty((string)t1["patient_reference_id"])
                select new
                {
                    reference_id = t1["reference_id"],
                    CodeId = t1["CodeId"],
                    Amount = "",
                    patient_reference_id = t1["patient_reference_id"]
                }).ToDataTable();


                // A left join: a CodeType "1" slot with no matching log entry keeps its row with
                // code and amount "0". A ProcedureId that appears in several log rows yields one
                // row per match.
                var codedataset2 = from b in ProcIdsWithCodes.AsEnumerable()
                                   join logCode in procLogInfoBuild
                                   on (string)b["CodeId"] equals (string)logCode["ProcedureId"] into lc
                                   from log in lc.DefaultIfEmpty()
                                   select new
                                   {
                                       // A matched row swaps the slot's ProcedureId for the log's
                                       // ProcCodeId and takes the log's Amount, so from here on
                                       // CodeId means a code id for both slot types.
                                       reference_id = b["reference_id"],
                                       CodeId = (log==null) ? "0" : log["ProcCodeId"],
                                       Amount = (log==null) ? "0" : log["Amount"],
                                       patient_reference_id = b["patient_reference_id"]
                                   };

                DataTable dtTest = codedataset2.ToDataTable();

                foreach (DataRow item in ProcIDsWithNoCodes.AsEnumerable())
                {
                    // Values are added by position, so this relies on dtTest's columns being in
                    // the order reference_id, CodeId, Amount, patient_reference_id, as projected
                    // for codedataset2.
                    dtTest.Rows.Add(
                        item["reference_id"],
                        item["CodeId"],
                        item["Amount"],
                        item["patient_reference_id"]);

                }
                
                // Every row is joined to the code table on CodeId. An unmatched row keeps its row
                // with CodeId "0" and empty descriptions, and a CodeId matching two code rows
                // yields two rows.
                var codedataset3 = from b in dtTest.AsEnumerable()
                                   join procCode in ProcCodeIds.AsEnumerable()
                                   on (string)b["CodeId"] equals (string)procCode["CodeId"] into lc
                                   from codeList in lc.DefaultIfEmpty()
                                   select new
                                   {
                                       // Built from the CodeId before the code lookup. For
                                       // example, appointment "42" with code id "315" gives
                                       // "42.315", and every unmatched log slot on that
                                       // appointment gives "42.0".
                                       uniqueCode = b["reference_id"]?.ToString() + "." + (string)b["CodeId"],
                                       appointment_reference_id = b["reference_id"],
                                       CodeId = (codeList == null) ? "0" : codeList["ADACode"],
                                       AbbrevDesc = (codeList == null) ? "" : codeList["AbbrevDesc"],
                                       Description = (codeList == null) ? "" : codeList["Description"],
                                       Amount = ((string)b["Amount"] == "") ? "0" : b["Amount"],
                                       patient_reference_id = b["patient_reference_id"]
                                   };
                // Replaces the flattened slot table with the resolved rows; after this only the
                // ApptIdList join reads it.
                ProcCodeApptIds = codedataset3.ToDataTable();


                // Keeps only rows whose appointment appears in DataQuickStore.ApptIdList. Distinct
                // compares DataRow references, so it collapses a row repeated because ApptIdList
                // holds the same AppointmentId more than once, not separate rows with equal
                // values.
                var codedataset4 = (from appt in DataQuickStore.ApptIdList.AsEnumerable()
                                   join b in ProcCodeApptIds.AsEnumerable()
                                   on (string)appt["AppointmentId"] equals (string)b["appointment_reference_id"]

                                   select b).Distinct();

                // Passes the filtered rows to GenericReader along with the procedures endpoint
                // path and the name "FinalProcedures". The string it returns decides below whether
                // the sync is recorded.
                status = DatabaseTools.GenericReader(null, 500, "/api/pelnero/appointments/procedures", 0, false, true, "", codedataset4.ToDataTable(), "FinalProcedures");
            }

            // Success is recorded after an upload that reports "Success", or when nothing was
            // sent. Any other status skips the record, but the method still returns true.
            if (status == "Success" || status == "RowCheck")
            {
                // Records the sync under the name "procedures" using the start time captured on
                // entry.
                DrameTia.Jobs.SyncSuccess.Sync("procedures", syncStartTime, 0, 0, 1);                
            }

            return true;

        }
    }
}
