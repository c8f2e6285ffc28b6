/*
 * Sends practice analytics for clinic 1 to the quarera endpoints, reading its source tables
 * through ETL.ParseTable. For an "Initial" or "Daily" job, it joins patients with their
 * appointment counts, addresses and aging buckets into one patient table and sends it. An
 * "Initial" job then also sends start and end times for every appointment. Any other job value
 * sends only appointments created in the last five days. Each send is followed by a sync record,
 * and any exception is logged and makes the result false.
 */
using System;
using System.Data;
using System.Linq;
using System.Globalization;
using DrameTia.Database.ParseFile;
using DrameTia.Jobs;
using DrameTia.Settings;

namespace DrameTia.Database.EzDental
{

    /// <summary>
    /// Sends quarera data: patient aging and missed-appointment rates on initial and daily runs,
    /// and appointment times.
    /// </summary>
    class Quarera
    {
        /// <summary>
        /// Returns false when the APPT table is null or any step throws, and true otherwise. Send
        /// responses are not inspected.
        /// </summary>
        public static bool DoQuarera(string ScheduledJob = "")
        {
            Office clinicopen = Office.GetOffice(1);
            try
            {
                // Taken at the start, so every sync record of this run shares one timestamp.
                var timedate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                if (ScheduledJob == "Initial" || ScheduledJob == "Daily")
                {
                    var appttable = ETL.ParseTable("APPT", false);
                    if (appttable == null)
                        return false;
                    
                    var patTable= ETL.ParseTable("PAT_DAT", false);

                    // Group join: every patient row appears once, with the count of appointments
                    // sharing its PatientId. MissedPercent is MissedAppt divided by that count,
                    // rounded to two places; 1 missed of 3 gives 0.33. A patient with no
                    // appointments gets 0 instead of a division by zero.
                    DataTable missedApptTable =
                        (from table1 in patTable.AsEnumerable()
                            join table3 in appttable.AsEnumerable()
                                on (string)table1["PatientId"] equals (string)table3["PatientId"]
                                into tableGroup
                            select new
                            {
                                PatientId = table1["PatientId"],
                                TotalAppts = tableGroup.Count(),
                                MissedAppts = Convert.ToInt32(table1["MissedAppt"]),
                                MissedPercent = tableGroup.Count() > 0
                                    ? Math.Round(Convert.ToInt32(table1["MissedAppt"]) / (double) tableGroup.Count(),
                                        2)
                                    : 0
                            }).ToDataTable();

                    // Patient rows are matched to their missed-appointment rows by PatientId, and
                    // the result is then matched to address rows by AddressId.
                    var patientJoinMissedAppts = ParseFile.DataAlterations.JoinTables.JoinDataTables(
                        patTable, missedApptTable,
                        (row1, row2) => row1.Field<string>("PatientId") == row2.Field<string>("PatientId"));

                    var addressTable= ETL.ParseTable("ADDRESS", false);

                    var patientAndAddress = ParseFile.DataAlterations.JoinTables.JoinDataTables(
                        patientJoinMissedAppts, addressTable,
                        (row1, row2) => row1.Field<string>("AddressId") == row2.Field<string>("AddressId"));

                    
                    // Each aging row is reduced to its guarantor key, read from the GuaratorId
                    // column, and the four age buckets.
                    DataTable AgingDataTable = (from table1 in
                            ETL.ParseTable("AGING_DA", false).AsEnumerable()
                            select new
                            {
                                guarantor= table1["GuaratorId"],
                                billing_0_30= table1["Aging0to30"],
                                billing_31_60=table1["Aging31to60"],
                                billing_61_90=table1["Aging61to90"],
                                billing_over_90=table1["Aging91plus"]
                            }).ToDataTable();
                        
                    
                             
                    // Left outer join of FamilyId against guarantor: the group join plus
                    // DefaultIfEmpty keeps patients without an aging row and leaves c null for
                    // them.
                    DataTable newAging = (from pat in patientAndAddress.AsEnumerable()
                        join age in AgingDataTable.AsEnumerable() on pat.Field<string>("FamilyId") equals age.Field<string>("guarantor") into cs
                        select new
                        {
                            pat,
                            cs
                        } into b
                        from c in b.cs.DefaultIfEmpty()
                        select new
                        {
                            PatientId = b.pat["PatientId"],
                            PolicyGroupId = b.pat["GuarId"],
                            LastName = b.pat["LastName"],
                            FirstName = b.pat["FirstName"],
                            PrefName = b.pat["PrefName"],
                            Status = b.pat["Status"],
                            Gender = Convert.ToInt32(b.pat["Gender"]) == 1 ? "Male" : "Female",
                            EmailAddress = b.pat["Email"],
                            Address1 = b.pat["Street"],
                            Address2 = b.pat["Address2"],
                            City = b.pat["City"],
                            State = b.pat["State"],
                            Zip = b.pat["Zip"],
                            Phone = b.pat["Phone"],
                            FirstVisit = (string) b.pat["FirstVisit"] == "" ? null : b.pat["FirstVisit"],
                            LastVisit = (string) b.pat["LastVisit"] == "" ? null : b.pat["LastVisit"],
                            Bday = (string) b.pat["BirthDate"] == "" ? null : b.pat["BirthDate"],
                            Age31To60 = c != null ? c["billing_31_60"] : "0",
                            Age61To90 = c != null ? c["billing_61_90"] : "0",
                            AgePlus = c != null ? c["billing_over_90"] : "0", 
                            Age0To30 = c != null ? c["billing_0_30"] : "0",
                            Balance = (
                                          Convert.ToDouble(c != null
                                              ? (string) c["billing_0_30"] == "" ? "0.00" : c["billing_0_30"]
                                              : "0.00")
                                          + Convert.ToDouble(c != null
                                              ? (string) c["billing_31_60"] == "" ? "0.00" : c["billing_31_60"]
                                              : "0.00")
                                          + Convert.ToDouble(c != null
                                              ? (string) c["billing_61_90"] == "" ? "0.00" : c["billing_61_90"]
                                              : "0.00")
                                          + Convert.ToDouble(c != null
                                              ? (string) c["billing_over_90"] == "" ? "0.00" : c["billing_over_90"]
                                              : "0.00"))
                        }).ToDataTable();

                    var finalAgingData = newAging;

                    // Only reached on Daily runs, which send just the last tenth of the rows. With
                    // 95 rows, 95/10 is 9, so 86 rows are skipped and 9 are sent.
                    if (ScheduledJob != "Initial")
                        finalAgingData = newAging.AsEnumerable().Skip(((newAging.Rows.Count) - (newAging.Rows.Count / 10))).CopyToDataTable();

                    
                    // The sync record after this send is written whatever the send returns.
                    DatabaseTools.GenericReader(null, 5000, "quarera/AGINGDATA", 0, false, true, "", finalAgingData,
                        "EZQuareraAging",clinicopen);
                    SyncSuccess.Sync("quarera/AGINGDATA", timedate, RecordsSent: 0, SendingErrors: 0);


                    // Set after the aging send on both Initial and Daily runs; an Initial run sets
                    // it again after the appointment send.
                    SyncSettings.Quarera.LastDailyUpdate = DateTime.Now.ToString("yyyy-MM-dd");



                    if (ScheduledJob == "Initial")
                    {
                        // Only the id and patient must be present here; unlike the appointments
                        // sync, rows are not filtered by date or deletion flag. Distinct removes
                        // rows identical in all four fields.
                        DataTable liteAppts = appttable.AsEnumerable()
                            .Where(t1 => !string.IsNullOrEmpty((string)t1["AppointmentId"]))
                            .Where(t1 => !string.IsNullOrEmpty((string)t1["PatientId"]))
                            .Select(t1 =>
                            {
                                string l_apptid = t1["AppointmentId"].ToString().Trim();
                                string l_patid = t1["PatientId"].ToString().Trim();
                                // Combined Date and Time longer than 15 characters is parsed from
                                // 12-hour form; otherwise the start is left empty.
                                var l_start_at = ((t1["Date"] + " " + t1["Time"])).ToString().Length > 15
                                    ? DateTime
                                        .ParseExact(t1["Date"] + " " + t1["Time"], "yyyy-MM-dd h:mm:ss tt",
                                            CultureInfo.InvariantCulture)
                                        .ToString("yyyy-MM-dd HH:mm:ss")
                                    : "";
                                // An empty AppointLen defaults to 10 minutes, so 9:00:00 AM with
                                // no length ends at 09:10:00.
                                var l_end_at = ((t1["Date"] + " " + t1["Time"])).ToString().Length > 15
                                    ? DateTime
                                        .ParseExact(t1["Date"] + " " + t1["Time"], "yyyy-MM-dd h:mm:ss tt",
                                            CultureInfo.InvariantCulture)
                                        .AddMinutes(Convert.ToInt32(t1["AppointLen"].ToString().Length > 0
                                            ? Convert.ToInt32(t1["AppointLen"])
                                            : 10))
                                        .ToString("yyyy-MM-dd HH:mm:ss")
                                    : "";
                                return new
                                {
                                    l_apptid,
                                    l_patid,
                                    l_start_at,
                                    l_end_at
                                };
                            })
                            .Distinct()
                            .ToDataTable();

                        DatabaseTools.GenericReader(null, 5000, "quarera/APPOINTDATA", 0, false, true,
                                                    "", liteAppts, "EZQuareraAppt", clinicopen);

                        SyncSuccess.Sync("quarera/APPOINTDATA", timedate, RecordsSent: 0, SendingErrors: 0);

                        SyncSettings.Quarera.LastDailyUpdate = DateTime.Now.ToString("yyyy-MM-dd");
                    }
                }
                else
                {
                    // Any other ScheduledJob value, including the default empty string, takes this
                    // branch.
                    var appttable = ETL.ParseTable("APPT", false);
                    if (appttable == null)
                        return false;
                    
                    // Only appointments whose CreatedDate, in yyyy-MM-dd form, falls after the
                    // current time minus five days are sent. A CreatedDate in any other form makes
                    // ParseExact throw, and the run returns false.
                    DataTable liteAppts = appttable.AsEnumerable()
                        .Where(t1 => !string.IsNullOrEmpty((string)t1["AppointmentId"]))
                        .Where(t1 => !string.IsNullOrEmpty((string)t1["PatientId"]))
                        .Where(t1 => !string.IsNullOrEmpty((string)t1["CreatedDate"]))
                        .Where(t1=>DateTime.ParseExact((string)t1["CreatedDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture) > DateTime.Now.AddDays(-5))
                        .Select(t1 =>
                        {
                            string l_apptid = t1["AppointmentId"].ToString().Trim();
                            string l_patid = t1["PatientId"].ToString().Trim();
                            var l_start_at = ((t1["Date"] + " " + t1["Time"])).ToString().Length > 15
                                ? DateTime
                                    .ParseExact(t1["Date"] + " " + t1["Time"], "yyyy-MM-dd h:mm:ss tt",
                                        CultureInfo.InvariantCulture)
                                    .ToString("yyyy-MM-dd HH:mm:ss")
                                : "";
                            var l_end_at = ((t1["Date"] + " " + t1["Time"])).ToString().Length > 15
                                ? DateTime
                                    .ParseExact(t1["Date"] + " " + t1["Time"], "yyyy-MM-dd h:mm:ss tt",
                                        CultureInfo.InvariantCulture)
                                    .AddMinutes(Convert.ToInt32(t1["AppointLen"].ToString().Length > 0
                                        ? Convert.ToInt32(t1["AppointLen"])
                                        : 10))
                                    .ToString("yyyy-MM-dd HH:mm:ss")
                                : "";
                            return new
                            {
                                l_apptid,
                                l_patid,
                                l_start_at,
                                l_end_at
                            };
                        })
                        .Distinct()
                        .ToDataTable();

                    // Same endpoint and table name as the Initial appointment send, here carrying
                    // only the recent rows.
                    DatabaseTools.GenericReader(null, 5000, "quarera/APPOINTDATA", 0, false, true, "",
                                                liteAppts, "EZQuareraAppt", clinicopen);

                    SyncSuccess.Sync("quarera/APPOINTDATA", timedate, RecordsSent: 0, SendingErrors: 0);
                    
                }
            }
            catch (Exception error)
            {
                // The exception is logged and turned into false, so callers see a failed run
                // rather than an exception.
                Program.WriteLine("Failed EZdental DoQuarera: " + error.Message, true);
                return false;
            }

            return true;
        }
    }
}
