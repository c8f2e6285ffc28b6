/*
 * Builds the patient list for one clinic from the in-memory appointment, patient, address and
 * aging tables and hands it to DatabaseTools.GenericReader for the practice-management patients
 * endpoint. GetPatients first builds the static PatIdList: every patient in a family with at least
 * one appointment in the last 36 months. It then adds per-patient appointment statistics,
 * left-joins the active addresses and the family's aging buckets, and keeps only rows whose id is
 * in PatIdList. GetNewPatients runs afterwards on every path except the no-address exit. It sends
 * placeholder rows for appointments whose PatientId is "0", appends their ids to PatIdList, and
 * records the sync.
 */
using System;
using System.Data;
using System.Linq;

namespace DrameTia.Database.EzDental
{
    /// <summary>
    /// Holds only static members, so PatIdList is shared by every caller and keeps whatever the
    /// last run left in it.
    /// </summary>
    class Patients
    {
        /// <summary>
        /// GetPatients replaces this table on each run, and GetNewPatients appends "NP." ids to it.
        /// The GetPatients filter runs before GetNewPatients is called, so those appended ids do
        /// not affect the patients sent in the same run.
        /// </summary>
        public static DataTable PatIdList = new DataTable();

        /// <summary>
        /// Returns true on every path that reaches a return. Exceptions from the queries are not
        /// caught here; for example, a Date that is not exactly "yyyy-MM-dd" makes ParseExact
        /// throw. The initialSync flag chooses between sending every matching row with an index
        /// save, or only the last 100 rows.
        /// </summary>
        public static bool GetPatients(Boolean initialSync = false,int CurrentClinic=1)
        {
            // Taken once at the start, so each Jobs.SyncSuccess.Sync call in this run records the
            // same timestamp, however long the run takes.
            String dateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A missing DebugLevel counts as 1, as PridaNor.Log reads it.
            String sDebugLevel = PridaNor.Helpers.RegistryUtils.GetValue("Settings", "DebugLevel", "PridaNor.log");
            int debugLevel = String.IsNullOrEmpty(sDebugLevel) ? 1 : Convert.ToInt32(sDebugLevel);
            var office = Settings.Office.GetOffice(CurrentClinic);
            var appointments = DataQuickStore.appointments;
            var patientAccounts = DataQuickStore.patients;

            // Receives the full appointments table before any filtering, keyed on "AppointmentId".
            ParseFile.SQLiteStorage.SaveIndex(appointments, "Appointments", "AppointmentId");

            // The cut-off is 36 months before now. It is formatted and then parsed back below, so
            // it keeps whole-second precision.
            DateTime dateTime1 = DateTime.Now;
            dateTime1 = dateTime1.AddMonths(-36);
            String MinDate = dateTime1.ToString("yyyy-MM-dd HH:mm:ss");

           
            // Three steps, each made distinct: patient ids with a non-empty appointment Date
            // strictly after MinDate, then those patients' FamilyIds, then every patient sharing
            // one of those FamilyIds. Example: if only patient 7 (family 3) had a recent visit,
            // and patients 7, 8 and 9 are all in family 3, the list holds 7, 8 and 9.
            PatIdList = (from t1 in (from t1 in (from t1 in appointments.AsEnumerable()
                                                 where !String.IsNullOrEmpty((String)t1["Date"])
                                                 where DateTime.ParseExact((String)t1["Date"], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) > DateTime.ParseExact(MinDate, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                                                 select new { PatientId = t1["PatientId"] }).Distinct().ToDataTable().AsEnumerable()
                                         join t2 in patientAccounts.AsEnumerable() on (String)t1["PatientId"] equals (String)t2["PatientId"]
                                         select new { FamilyId = t2["FamilyId"] }).Distinct().ToDataTable().AsEnumerable()
                         join t2 in patientAccounts.AsEnumerable() on (String)t1["FamilyId"] equals (String)t2["FamilyId"]
                         select new { PatientId = t2["PatientId"] }).Distinct().ToDataTable();


            // Group join, so patients with no appointments still appear with an empty group. Ids
            // are compared as integers, so any non-numeric PatientId on either side throws.
            var missedAppointmentsResults = from t1 in patientAccounts.AsEnumerable()
                                            join t2 in appointments.AsEnumerable()
                                            on
                                            Convert.ToInt32(t1["PatientId"]) equals Convert.ToInt32(t2["PatientId"])
                                            into tableGroup
                                            select new
                                            {
                                                // FirstVisitFromAppt is the string minimum of the
                                                // dates, which for "yyyy-MM-dd" is the earliest
                                                // date; it is null when there are no appointments.
                                                // Show rate example: 2 missed out of 8 appointments
                                                // gives Math.Round(1 - 2/8.0, 2) = 0.75. With no
                                                // appointments it is set to 0 instead of dividing by
                                                // zero.
                                                PatientId = t1["PatientId"],
                                                TotalAppointments = tableGroup.Count(),
                                                FirstVisitFromAppt = tableGroup.Min(e => (string)e["Date"]),
                                                appointment_missed = Convert.ToInt32(t1["MissedAppt"]),
                                                appointment_show_rate = tableGroup.Count() > 0 ? Math.Round( 1 - ((double)Convert.ToInt32(t1["MissedAppt"]) / (double)tableGroup.Count()),2) : 0,
                                                OffsetValue = t1["OffsetValue"]
                                            };

            DataTable missedAppointmentResultTable = missedAppointmentsResults.ToDataTable();

            // Pairs each patient account row with its statistics row by string PatientId. The
            // later query reads columns from both, such as FirstVisit and FirstVisitFromAppt.
            var mainpat = ParseFile.DataAlterations.JoinTables.JoinDataTables(patientAccounts, missedAppointmentResultTable, 
                (row1, row2) => row1.Field<String>("PatientId") == row2.Field<String>("PatientId")
            );

            // Keeps address rows whose DeletedAt, read as an integer, is below 1. A DeletedAt
            // value that is not numeric throws.
            var newAddresses = (from table1 in DataQuickStore.address.AsEnumerable()
                                    where Convert.ToInt32(table1["DeletedAt"].ToString()) < 1
                                    select new
                                    {
                                        AddressId = table1["AddressId"],
                                        Street = table1["Street"],
                                        City = table1["City"],
                                        PtrCount = table1["PtrCount"],
                                        State = table1["State"],
                                        Zip = table1["Zip"],
                                        Phone = table1["Phone"],
                                        Address2 = table1["Address2"],
                                        DeletedAt = table1["DeletedAt"],
                                    }).Distinct().ToDataTable();

            // This exit returns without calling GetNewPatients, unlike the later empty-result
            // exits, so the "patients" sync record is not written on this path.
            if (newAddresses.Rows.Count == 0)
            {
                Jobs.SyncSuccess.Sync("PatientWithAddress - no records", dateTime);
                return true;
            }

            // Left join on AddressId. A patient whose AddressId matches no active address keeps
            // the row, and every address field is set to "".
            var joinedpat = (from pat in mainpat.AsEnumerable()
                                           join addr in newAddresses.AsEnumerable()
                                               on pat.Field<String>("AddressId") equals addr.Field<String>("AddressId") into cs
                                           from b in cs.DefaultIfEmpty()
                                           select new
                                           {
                                               // FirstVisit uses the patient's own FirstVisit, then
                                               // the earliest appointment date, then "". An empty
                                               // BirthDate string becomes null.
                                               PatientId = pat["PatientId"],
                                               PatientCode = pat["PatientId"] == pat["FamilyId"] ? "" : pat["FamilyId"],
                                               FamilyId = pat["FamilyId"],
                                               GuarId = pat["GuarId"],
                                               LastName = pat["LastName"],
                                               FirstName = pat["FirstName"],
                                               PrefName = pat["PrefName"],
                                               Status = pat["Status"],
                                               Gender = pat["Gender"],
                                               Email = pat["Email"],
                                               Street = b == null ? "" : (object)b["Street"],
                                               Address2 = b == null ? "" : (object)b["Address2"],
                                               City = b == null ? "" : (object)b["City"],
                                               State = b == null ? "" : (object)b["State"],
                                               Zip = b == null ? "" : (object)b["Zip"],
                                               Phone = b == null ? "" : (object)b["Phone"],
                                               Pager = pat["Pager"],
                                               appointment_missed = pat["appointment_missed"],
                                               appointment_show_rate = pat["appointment_show_rate"],
                                               TotalAppointments = pat["TotalAppointments"],
                                               FirstVisit = String.IsNullOrEmpty(pat["FirstVisit"].ToString()) ? (String.IsNullOrEmpty(pat["FirstVisitFromAppt"].ToString()) ? "" : pat["FirstVisitFromAppt"]) : pat["FirstVisit"],
                                               BirthDate = (String)pat["BirthDate"] == "" ? null : (object)pat["BirthDate"],
                                               OffsetValue = pat["OffsetValue"]
                                           }).Distinct().ToDataTable();

            DataTable aging = DataQuickStore.aging;

            // Above debug level 6, intermediate tables are written to SQLite under descriptive
            // table names for inspection.
            if (debugLevel > 6)
            {
                ParseFile.SQLiteStorage.ImportDataToSQLiteDatabase("PatientWithAddress", joinedpat);
            }

            // Renames the aging columns to the billing_* names and exposes GuaratorId as
            // "guarantor" for the family join below.
            var newAging = (from table1 in aging.AsEnumerable()
                                select new
                                {
                                    guarantor = table1["GuaratorId"],
                                    billing_0_30 = table1["Aging0to30"],
                                    billing_31_60 = table1["Aging31to60"],
                                    billing_61_90 = table1["Aging61to90"],
                                    billing_over_90 = table1["Aging91plus"],
                                }).ToDataTable();

            DataTable finalResults = null;

            // Each remaining empty-table exit still runs GetNewPatients, so new-patient rows are
            // sent even when there are no regular patient rows.
            if (joinedpat.Rows.Count == 0)
            {
                Jobs.SyncSuccess.Sync("PatientWithAddress - no records", dateTime);
                GetNewPatients(initialSync, CurrentClinic);
                return true;
            }

            // Because of this check, newAging is never empty in the joins below, so their
            // DefaultIfEmpty on newAging has no effect. Unmatched families still get "0" aging
            // through the cs.DefaultIfEmpty.
            if (newAging.Rows.Count == 0)
            {
                Jobs.SyncSuccess.Sync("agingResults - no records", dateTime);
                GetNewPatients(initialSync, CurrentClinic);
                return true;
            }

            if (initialSync)
            {


                // Joins patients to aging on FamilyId = guarantor, so every member of a family
                // carries the same aging buckets. GuarId in the output is the FamilyId, and the
                // patient's own GuarId goes into OrtoCalendarGuaratorId.
                finalResults = (from pat in joinedpat.AsEnumerable()
                                                join age in newAging.AsEnumerable().DefaultIfEmpty() on pat.Field<string>("FamilyId") equals age.Field<string>("guarantor") into cs
                                                from b in cs.DefaultIfEmpty()
                                                select new
                                                {
                                                    // Gender is read as an integer: 1 becomes "1", 2
                                                    // becomes "2", any other number becomes "Unknown". A
                                                    // non-numeric value throws.
                                                    reference_id = pat["PatientId"],
                                                    PatientCode = pat["PatientId"] == pat["FamilyId"] ? "" : pat["FamilyId"],
                                                    GuarId = pat["FamilyId"],
                                                    OrtoCalendarGuaratorId = pat["GuarId"],
                                                    LastName = pat["LastName"],
                                                    FirstName = pat["FirstName"],
                                                    PreferredName = pat["PrefName"],
                                                    PatientStatus = pat["Status"],
                                                    Gender = Convert.ToInt32(pat["Gender"]) == 1 ? "1" : (Convert.ToInt32(pat["Gender"]) == 2 ? "2" : "Unknown"),
                                                    Email = pat["Email"],
                                                    Street = pat["Street"],
                                                    Address2 = pat["Address2"],
                                                    City = pat["City"],
                                                    State = pat["State"],
                                                    ZipCode = pat["Zip"],
                                                    Phone = pat["Phone"],
                                                    Pager = pat["Pager"],
                                                    MissedAppt = pat["appointment_missed"],
                                                    ShowRate = pat["appointment_show_rate"],
                                                    TotalAppointments = pat["TotalAppointments"],
                                                    FirstVisit = pat["FirstVisit"],
                                                    BirthDate = pat["BirthDate"],
                                                    Aging31to60 = b == null ? "0" : b["billing_31_60"],
                                                    Aging61to90 = b == null ? "0" : b["billing_61_90"],
                                                    Aging91plus = b == null ? "0" : b["billing_over_90"],
                                                    Aging0to30 = b == null ? "0" : b["billing_0_30"],
                                                    OffsetValue = pat["OffsetValue"]
                                                }).Distinct().ToDataTable();

                if (debugLevel > 6)
                {
                    ParseFile.SQLiteStorage.ImportDataToSQLiteDatabase("Patients", finalResults);
                }

            }
            else
            {

                // Same projection as the initial branch. Reverse, Take(100), Reverse keeps the
                // last 100 distinct rows in their original order. For example, 250 rows leave rows
                // 151 to 250.
                finalResults = (from pat in joinedpat.AsEnumerable()
                                                join age in newAging.AsEnumerable().DefaultIfEmpty() on pat.Field<string>("FamilyId") equals age.Field<string>("guarantor") into cs
                                                from b in cs.DefaultIfEmpty()
                                                select new
                                                {
                                                    reference_id = pat["PatientId"],
                                                    PatientCode = pat["PatientId"] == pat["FamilyId"] ? "" : pat["FamilyId"],
                                                    GuarId = pat["FamilyId"],
                                                    OrtoCalendarGuaratorId = pat["GuarId"],
                                                    LastName = pat["LastName"],
                                                    FirstName = pat["FirstName"],
                                                    PreferredName = pat["PrefName"],
                                                    PatientStatus = pat["Status"],
                                                    Gender = Convert.ToInt32(pat["Gender"]) == 1 ? "1" : (Convert.ToInt32(pat["Gender"]) == 2 ? "2" : "Unknown"),
                                                    Email = pat["Email"],
                                                    Street = pat["Street"],
                                                    Address2 = pat["Address2"],
                                                    City = pat["City"],
                                                    State = pat["State"],
                                                    ZipCode = pat["Zip"],
                                                    Phone = pat["Phone"],
                                                    Pager = pat["Pager"],
                                                    MissedAppt = pat["appointment_missed"],
                                                    ShowRate = pat["appointment_show_rate"],
                                                    TotalAppointments = pat["TotalAppointments"],
                                                    FirstVisit = pat["FirstVisit"],
                                                    BirthDate = pat["BirthDate"],
                                                    Aging31to60 = b == null ? "0" : b["billing_31_60"],
                                                    Aging61to90 = b == null ? "0" : b["billing_61_90"],
                                                    Aging91plus = b == null ? "0" : b["billing_over_90"],
                                                    Aging0to30 = b == null ? "0" : b["billing_0_30"],
                                                    OffsetValue = pat["OffsetValue"]
                                                }).Distinct().Reverse().Take(100).Reverse().ToDataTable();
            }

            // This dump runs for both branches, so an initial sync at high debug level writes both
            // "Patients" and "Patients_incremental".
            if (debugLevel > 6)
            {
                ParseFile.SQLiteStorage.ImportDataToSQLiteDatabase("Patients_incremental", finalResults);
            }

            if (finalResults.Rows.Count == 0)
            {
                Jobs.SyncSuccess.Sync("finalResults - no records", dateTime);
                GetNewPatients(initialSync, CurrentClinic);
                return true;
            }

            

            // Checked only after finalResults is built, but before the filter below, which would
            // otherwise drop every row.
            if (PatIdList.Rows.Count == 0)
            {
                Jobs.SyncSuccess.Sync("PatIdList - no records", dateTime);
                GetNewPatients(initialSync, CurrentClinic);
                return true;
            }

            // Inner join on reference_id keeps only patients from the 36-month family list built
            // above. Because PatIdList ids are distinct, the join adds no duplicate rows.
            finalResults = (from t1 in finalResults.AsEnumerable()
                                            join t2 in PatIdList.AsEnumerable()
                                            on
                                            (String)t1["reference_id"] equals (String)t2["PatientId"]
                                            select t1).Distinct().ToDataTable();

            // The index is saved only on initial sync, from the filtered rows keyed on
            // reference_id. A failure is logged and the run continues to the send.
            if (initialSync)
            {
                try
                {
                    ParseFile.SQLiteStorage.SaveIndex(finalResults, "PAT_DATIndex", "reference_id");
                }
                catch(Exception ex)
                {
                    Program.WriteLine("Error SaveIndex finalAppointments: " + ex.Message, false, 5);
                }
            }

            if (debugLevel > 6)
            {
                ParseFile.SQLiteStorage.ImportDataToSQLiteDatabase("Patients_sending", finalResults);
            }

            // The table goes out under the "EZPatients" label. The return value is ignored here,
            // unlike in GetNewPatients.
            DatabaseTools.GenericReader(null,500, "/api/practicemanagement/patients", 0, false, true, "", finalResults, "EZPatients", office);

            // Runs after the send, so PatIdList has already been used as the filter before the
            // "NP." ids are merged into it.
            GetNewPatients(initialSync, CurrentClinic);

            return true;
        }



        /// <summary>
        /// Builds placeholder patients from appointments that have no linked patient (PatientId
        /// "0"). It sends them and records a "patients" sync when the send reports success, "No
        /// Results", or nothing.
        /// </summary>
        public static bool GetNewPatients(Boolean initialSync = false,int CurrentClinic=1)
        {
            String dateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var office = Settings.Office.GetOffice(CurrentClinic);

            var data = DataQuickStore.appointments;
            DataTable dataTable = null;

            // A set stop flag ends the call before any work and before any sync record is written.
            if (Config.stopProcess)
            {
                return true;
            }

            // Initial sync uses this fixed limit. Otherwise Scheduling.LastUpdate is used, and it
            // must match "yyyy-MM-dd HH:mm:ss" exactly, or ParseExact throws inside the try below.
            var dateLimit = "2021-05-01 12:00:00";
            if (!initialSync)
            {
                dateLimit = Scheduling.LastUpdate;
            }

            Program.WriteLine("dateLimit: " + dateLimit, false, 1);

            try
            {
                
                // Keeps only appointments with PatientId "0" and a Date strictly after dateLimit.
                // All the other output fields are fixed placeholder values, with NotOnDatabase set
                // to "1".
                dataTable = (from t1 in data.AsEnumerable()
                             where (String)t1["PatientId"] == "0"
                             where ((String)t1["Date"]) != ""
                             where ((String)t1["Date"]) != null
                             where DateTime.ParseExact((String)t1["Date"], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) > DateTime.ParseExact(dateLimit, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                             select new
                             {
                                 // The id is "NP." plus the trimmed AppointmentId. PatientName is
                                 // split on the first comma: "Smith,Ann" gives "Smith" and "Ann",
                                 // "Smith, Ann" gives "Smith" and " Ann", and a name with no comma
                                 // gives an empty first name.
                                 reference_id = "NP." + t1["AppointmentId"].ToString().Trim(),
                                 last_name = t1["PatientName"].ToString().Split(',')[0],
                                 first_name = t1["PatientName"].ToString().Split(',').ElementAtOrDefault(1) ?? "",
                                 phone = t1["Phone"],
                                 appointment_date = t1["Date"],
                                 last_status_update_time = "0",
                                 last_status_update_source = "0",
                                 last_status_update_station_id = "0",
                                 last_confirmation_name = "0",
                                 last_confirmation_time = "0",
                                 last_confirmation_method = "0",
                                 appointment_status = "0",
                                 plan_next_appt = "0",
                                 last_appt = "2000-01-01",
                                 pat_responsibility_balance = "0",
                                 billing_31_60 = "0",
                                 billing_61_90 = "0",
                                 billing_over_90 = "0",
                                 guarantor_positive_balance = "0",
                                 NotOnDatabase = "1",
                                 active = "1",
                             }).Distinct().ToDataTable();

                // Collects the distinct "NP." ids so they can be appended to PatIdList.
                DataTable newPatIds = (from t1 in dataTable.AsEnumerable()
                                       select new { PatientId = t1["reference_id"].ToString().Trim() }).Distinct().ToDataTable();

            // This return sits inside the try, so when no new patients are found, nothing is sent
            // and the "patients" sync record is not written.
            if (newPatIds.Rows.Count == 0)
            {
                Jobs.SyncSuccess.Sync("NewPatIds - no records", dateTime);
                return true;
            }


            // Appends the new ids to the shared PatIdList. Columns missing from PatIdList are
            // added rather than rejected.
            PatIdList.Merge(newPatIds, true, MissingSchemaAction.Add); 

            }
            catch (Exception ex)
            {
                // If the query throws, dataTable stays null. If only the merge throws, dataTable
                // is already set and is still sent below.
                Program.WriteLine("Error on new Patients. Extra Info: " + ex.Message, true, 1);
            }

            Program.WriteLine("New Patients. Rows: " + (dataTable != null ? dataTable.Rows.Count.ToString() : "0"), true, 1);


            String msg = null;
            // The table is sent under the "EZNewPatients" label only if the query succeeded.
            // Otherwise msg stays null.
            if (dataTable != null)
            {
                msg = DatabaseTools.GenericReader(null,500, "/api/practicemanagement/patients", 0, false, true, "", dataTable, "EZNewPatients", office);
            }

            // A null msg, including the case where no table was built, counts the same as
            // "Success" or "No Results" and records the sync with this run's start time.
            if(msg == "Success" || msg == "No Results" || msg == null)
            {
                Jobs.SyncSuccess.Sync("patients", dateTime);
            }

            return true;
        }

    }
}
