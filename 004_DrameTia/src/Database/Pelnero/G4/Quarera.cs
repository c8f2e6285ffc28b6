/*
 * Builds patient and appointment tables from the parsed practice files and hands them to
 * DatabaseTools.GenericReader under the "quarera/AGINGDATA" and "quarera/APPOINTDATA" targets.
 * "Initial" and "Daily" runs join patients, appointment counts, addresses and family aging
 * balances into one row per patient. "Initial" sends every such row plus every appointment, and
 * "Daily" sends only the last tenth of the rows. Any other ScheduledJob value, including the
 * default "", sends only appointments created in the last 5 days. Each send is followed by a
 * SyncSuccess record. Any exception is logged and turns into a false return.
 */
using System;
using System.Data;
using System.Linq;

namespace DrameTia.Database.Pelnero.G4
{
    class Quarera
    {
        /// <summary>
        /// G4 - Pelnero - Prepare data for custom table on quarera
        /// </summary>
        public static bool DoQuarera(string ScheduledJob = "")
        {
            try
            {
                string sCurrentDateTimeF = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                #region Daily Sync
                // Both scheduled kinds build the aging data; only "Initial" also sends the full
                // appointment list further down.
                if (ScheduledJob == "Initial" || ScheduledJob == "Daily")
                {
                    DataTable dtParseAppt = Database.ParseFile.ETL.ParseTable("APPT", false);
                    if (dtParseAppt == null)
                    {
                        return false;
                    }

                    DataTable dtParsePatDat = Database.ParseFile.ETL.ParseTable("PAT_DAT", false);
                    DataTable dtParsedAppt = dtParsePatDat.AsEnumerable().GroupJoin(dtParseAppt.AsEnumerable(),
                        t1 => (string)t1["PatientId"],
                        t2 => (string)t2["PatientId"],
                        (t1, tableGroup) =>
                        new
                        {
                            PatientId = t1["PatientId"],
                            TableCount = tableGroup.Count(),
                            MissedAppt = Convert.ToInt32(t1["MissedAppt"]),
                            ShowRate = tableGroup.Count() > 0 ? Math.Round(1.00 - (Convert.ToInt32(t1["MissedAppt"]) / Convert.ToDouble(tableGroup.Count())), 2) : 0
                        }).ToDataTable();
                    // Adds the counts and ShowRate to the patient columns by matching PatientId.
                    DataTable dtJoined1 = Database.ParseFile.DataAlterations.JoinTables.JoinDataTables(dtParsePatDat, dtParsedAppt,
                        (row1, row2) => row1.Field<string>("PatientId") == row2.Field<string>("PatientId"));

                    DataTable dtParseAddress = Database.ParseFile.ETL.ParseTable("ADDRESS", false);
                    // Addresses are matched through AddressId, which is how Street, City, State
                    // and Zip reach the output below.
                    DataTable dtJoined2 = Database.ParseFile.DataAlterations.JoinTables.JoinDataTables(dtJoined1, dtParseAddress,
                        (row1, row2) => row1.Field<string>("AddressId") == row2.Field<string>("AddressId"));

                    DataTable dtParseDA = Database.ParseFile.ETL.ParseTable("AGING_DA", false);
                    // Renames the aging columns so the join below can match on guarantor and read
                    // the buckets by their new names.
                    DataTable dtParseDAView = dtParseDA.AsEnumerable().Select(table1 => new
                    {
                        guarantor = table1["GuaratorId"],
                        billing_0_30 = table1["Aging0to30"],
                        billing_31_60 = table1["Aging31to60"],
                        billing_61_90 = table1["Aging61to90"],
                        billing_over_90 = table1["Aging91plus"]
                    }).ToDataTable();

                    DataTable testResults = null;
                    // This is a left join: a patient whose FamilyId has no matching guarantor
                    // still appears, with cs null.
                    testResults = (from pat in dtJoined2.AsEnumerable()
                                   join age in dtParseDAView.AsEnumerable().DefaultIfEmpty()
                                   on pat.Field<string>("FamilyId") equals age.Field<string>("guarantor")
                                   into tableGroup
                                   from cs in tableGroup.DefaultIfEmpty()
                                   select new
                                   {
                                       // Gender 1 maps to "Male" and every other value to
                                       // "Female". Empty FirstVisit, LastVisit and BirthDate
                                       // become null. Missing aging rows give "0" in each bucket.
                                       // age_all_int adds the four buckets, treating a missing row
                                       // or an empty bucket as 0.00. For example, buckets of
                                       // "10.50", "", "4" and "0" total 14.5.
                                       PatientId = pat["PatientId"],
                                       GuarId = pat["GuarId"],
                                       LastName = pat["LastName"],
                                       FirstName = pat["FirstName"],
                                       PreferredName = pat["PrefName"],
                                       Status = pat["Status"],
                                       Gender = Convert.ToInt32(pat["Gender"]) == 1 ? "Male" : "Female",
                                       Email = pat["Email"],
                                       Address1 = pat["Street"],
                                       Address2 = pat["Address2"],
                                       City = pat["City"],
                                       State = pat["State"],
                                       Zip = pat["Zip"],
                                       Phone = pat["Phone"],
                                       FirstVisit = ((string)pat["FirstVisit"] == "" ? null : pat["FirstVisit"]),
                                       LastVisit = ((string)pat["LastVisit"] == "" ? null : pat["LastVisit"]),
                                       DOB = ((string)pat["BirthDate"] == "" ? null : pat["BirthDate"]),
                                       age31to60 = (cs == null ? "0" : cs["billing_31_60"]),
                                       age61to90 = (cs == null ? "0" : cs["billing_61_90"]),
                                       age91plus = (cs == null ? "0" : cs["billing_over_90"]),
                                       age0to30 = (cs == null ? "0" : cs["billing_0_30"]),
                                       age_all_int = Convert.ToDouble((cs == null ? "0.00" : (string)cs["billing_0_30"] == "" ? "0.00" : cs["billing_0_30"])) +
                                       Convert.ToDouble((cs == null ? "0.00" : (string)cs["billing_31_60"] == "" ? "0.00" : cs["billing_31_60"])) +
                                       Convert.ToDouble((cs == null ? "0.00" : (string)cs["billing_61_90"] == "" ? "0.00" : cs["billing_61_90"])) +
                                       Convert.ToDouble((cs == null ? "0.00" : (string)cs["billing_over_90"] == "" ? "0.00" : cs["billing_over_90"]))
                                   }).ToDataTable();

                    DataTable dtResults = null;
                    if (ScheduledJob == "Initial")
                    {
                        dtResults = testResults;
                    }
                    else
                    {
                        // For "Daily", Skip keeps only the last count/10 rows. With 1000 rows it
                        // skips 900 and sends 100; with 25 rows it skips 23 and sends 2. Below 10
                        // rows nothing is kept, and CopyToDataTable throws on an empty sequence,
                        // which the catch turns into false.
                        dtResults = testResults.AsEnumerable().Skip((testResults.Rows.Count - (testResults.Rows.Count / 10))).CopyToDataTable<DataRow>();
                    }
                    // Nothing checks the reader's result here, so the success record and
                    // LastDailyUpdate below are written whatever it returns.
                    DatabaseTools.GenericReader(null, 5000, "quarera/AGINGDATA", 0, false, true, "", dtResults, "");
                    Jobs.SyncSuccess.Sync("quarera/AGINGDATA", sCurrentDateTimeF, 0, 0, 1);
                    // Stored as a date only ("yyyy-MM-dd"), and set again after the appointment
                    // send in the "Initial" path.
                    SyncSettings.Quarera.LastDailyUpdate = DateTime.Now.ToString("yyyy-MM-dd");

                    if (ScheduledJob == "Initial")
                    {
                        // Unlike the quick sync, there is no CreatedDate filter here, so every
                        // appointment with an id and a patient is sent.
                        DataTable dtAppointmentData1 = (from t1 in dtParseAppt.AsEnumerable()
                                                        where !string.IsNullOrEmpty((string)t1["AppointmentId"])
                                                        where !string.IsNullOrEmpty((string)t1["PatientId"])
                                                        select new
                                                        {
                                                            // start_at follows the same rule as elsewhere: Date
                                                            // plus Time must exceed 15 characters, or the field
                                                            // is "". end_at adds AppointLen minutes to the
                                                            // start, or 10 minutes when AppointLen is empty. For
                                                            // example, 9:30:00 AM with AppointLen 45 ends at
                                                            // 10:15:00.
                                                            appointment_id = t1["AppointmentId"].ToString().Trim(),
                                                            patient_id = t1["PatientId"].ToString().Trim(),
                                                            start_at = (((string)t1["Date"] + " " + (string)t1["Time"]).ToString().Length > 15 ? DateTime.ParseExact(((string)t1["Date"] + " " + (string)t1["Time"]).ToString(), "yyyy-MM-dd h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : ""),
                                                            end_at = (((string)t1["Date"] + " " + (string)t1["Time"]).ToString().Length > 15 ? DateTime.ParseExact(((string)t1["Date"] + " " + (string)t1["Time"]).ToString(), "yyyy-MM-dd h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture).AddMinutes(Convert.ToInt32(t1["AppointLen"].ToString().Length > 0 ? Convert.ToInt32(t1["AppointLen"]) : 10)).ToString("yyyy-MM-dd HH:mm:ss") : "")
                                                        }).Distinct().ToDataTable();

                        DatabaseTools.GenericReader(null, 5000, "quarera/APPOINTDATA", 0, false, true, "", dtAppointmentData1, "");
                        Jobs.SyncSuccess.Sync("quarera/APPOINTDATA", sCurrentDateTimeF, 0, 0, 1);
                        SyncSettings.Quarera.LastDailyUpdate = DateTime.Now.ToString("yyyy-MM-dd");
                    }
                }
                #endregion
                #region Quick Sync - appointments created in the last 5 days
                else
                {
                    // The file is parsed again here because the parse above sits only in the
                    // scheduled branch.
                    DataTable dtParseAppt1 = Database.ParseFile.ETL.ParseTable("APPT", false);
                    if (dtParseAppt1 == null)
                    {
                        return false;
                    }

                    // CreatedDate must be non-empty before ParseExact runs. A row is kept when its
                    // creation date is later than now minus 5 days, measured to the current time
                    // of day.
                    DataTable dtAppointmentData = (from t1 in dtParseAppt1.AsEnumerable()
                                                   where !string.IsNullOrEmpty((string)t1["AppointmentId"])
                                                   where !string.IsNullOrEmpty((string)t1["PatientId"])
                                                   where !string.IsNullOrEmpty((string)t1["CreatedDate"])
                                                   where DateTime.ParseExact(((string)t1["CreatedDate"]), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) > DateTime.Now.AddDays(-5)
                                                   select new
                                                   {
                                                       // The field rules match the "Initial" appointment
                                                       // list, so both paths send the same columns to
                                                       // "quarera/APPOINTDATA".
                                                       appointment_id = t1["AppointmentId"].ToString().Trim(),
                                                       patient_id = t1["PatientId"].ToString().Trim(),
                                                       start_at = (((string)t1["Date"] + " " + (string)t1["Time"]).ToString().Length > 15 ? DateTime.ParseExact(((string)t1["Date"] + " " + (string)t1["Time"]).ToString(), "yyyy-MM-dd h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss") : ""),
                                                       end_at = (((string)t1["Date"] + " " + (string)t1["Time"]).ToString().Length > 15 ? DateTime.ParseExact(((string)t1["Date"] + " " + (string)t1["Time"]).ToString(), "yyyy-MM-dd h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture).AddMinutes(Convert.ToInt32(t1["AppointLen"].ToString().Length > 0 ? Convert.ToInt32(t1["AppointLen"]) : 10)).ToString("yyyy-MM-dd HH:mm:ss") : "")
                                                   }).Distinct().ToDataTable();

                    DatabaseTools.GenericReader(null, 5000, "quarera/APPOINTDATA", 0, false, true, "", dtAppointmentData, "");
                    Jobs.SyncSuccess.Sync("quarera/APPOINTDATA", sCurrentDateTimeF, 0, 0, 1);
                }
                #endregion
            }
            catch (Exception e)
            {
                // Only the exception message is logged; any send or sync record that ran before
                // the failure is not undone.
                Program.WriteLine("Failed G4 DoQuarera: " + e.Message);
                return false;
            }
            return true;
        }
    }
}
