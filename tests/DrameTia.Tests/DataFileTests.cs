/*
 * Each test empties a shared folder in the temp directory and writes practice tables into it in
 * their fixed-width layouts through DataFiles.Write. It then runs EzDental or G4 jobs by task name
 * through the ServiceFolder and compares the values posted under one field of a URL with the
 * expected ones. Practice must come first in each test, because it deletes and recreates the
 * folder and points RawDataPath at it. Jobs over the day's working set also need their kind's
 * DataQuickStore to load the files through GetFreshData after the files are written and before the
 * job runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Data;
using Xunit;
using static DrameTia.Tests.DataFiles;
using static DrameTia.Tests.Offices;

namespace DrameTia.Tests
{
    /// <summary>
    /// EzDental and Pelnero G4 jobs that read the practice's data files by the table layouts the
    /// service embeds (004_DrameTia/Resources/Layouts), from files the test writes in that layout.
    /// </summary>
    [Collection("service")]
    public class DataFileTests
    {
        /// <summary>
        /// Every row runs against the same tables written below. The expected value is a
        /// comma-separated list, so the number of posted values matters as well as their text.
        /// </summary>
        [Theory]
        [InlineData(EzDental, "Locations.GetLocations", "/api/practicemanagement/locations", "Label", "Op One,Op Two")]
        [InlineData(EzDental, "Definitions.GetDefinitions", "/api/practicemanagement/appointment_statuses", "Code", "Confirmed,Left_msg")]
        [InlineData(EzDental, "Providers.GetProviders", "/api/practicemanagement/providers", "last_name", "Smith")]
        [InlineData(EzDental, "Providers.GetProviders", "/api/practicemanagement/providers", "color", "FF0000")]
        [InlineData(EzDental, "ProcedureCodes.GetProcedureCodes", "/api/practicemanagement/procedure_codes", "hygiene", "1,0")]
        [InlineData(EzDental, "Languages.GetLanguages", "/api/practicemanagement/languages", "codes", "eng")]
        [InlineData(G4, "Languages.GetLanguages", "/api/pelnero/languages", "codes", "eng")]
        [InlineData(G4, "Locations.GetLocations", "/api/practicemanagement/locations", "Label", "Op One,Op Two")]
        [InlineData(G4, "Definitions.GetDefinitions", "/api/practicemanagement/appointment_statuses", "code", "CF,LM")]
        [InlineData(G4, "Providers.GetProviders", "/api/practicemanagement/providers", "lastname", "Smith")]
        [InlineData(G4, "Providers.GetProviders", "/api/practicemanagement/providers", "color", "FF0000")]
        [InlineData(G4, "ProcedureCodes.GetProcedures", "/api/practicemanagement/procedure_codes", "CodeId", "D1110,D2740")]
        public void EachJobReadsThePracticeFilesAndPostsItsRows(string kind, string task, string url, string field, string expected)
        {
            using (var folder = Practice(kind))
            {
                // Only the two Type 3 titles are expected as locations, and the Type 1 row, with
                // its Last name, is the one expected under providers.
                Write(Data, "RSC_DAT", Row("RscId", 1, "Type", 3, "Title", "Op One"), Row("RscId", 2, "Type", 1, "Title", "DDS", "Last", "Smith", "First", "Sam"), Row("RscId", 3, "Type", 3, "Title", "Op Two"));
                // The colour row is keyed to RscId 2, the provider. Red 255, green 0 and blue 0
                // give the expected FF0000, with 255 as FF and each 0 as 00.
                Write(Data, "RSCUSE", Row("UseId", 1, "RscId", 2, "Red", 255, "Green", 0, "Blue", 0));
                // EzDental's statuses are expected from the Type 7 names, with Left msg posted as
                // Left_msg. G4's statuses are expected from the Type 120 codes CF and LM.
                Write(Data, "DEF_DAT", Row("DefId", 1, "Type", 7, "SubType", "CONF", "Name", "Confirmed"), Row("DefId", 2, "Type", 7, "SubType", "LM", "Name", "Left msg"),
                    Row("DefId", 3, "Type", 120, "Code", "CF", "Description", "Confirmed", "Status", 1), Row("DefId", 4, "Type", 120, "Code", "LM", "Description", "Left msg", "Status", 2));
                // ApptType 1 and 2 give the expected hygiene values 1 and 0 in that order. G4 is
                // expected to post the ADACode values under the field CodeId.
                Write(Data, "PROC_CO2", Row("CodeId", 10, "ADACode", "D1110", "AbbrevDesc", "Prophy", "Description", "Prophylaxis", "ApptType", 1),
                    Row("CodeId", 11, "ADACode", "D2740", "AbbrevDesc", "Crown", "Description", "Crown", "ApptType", 2));
                Write(Data, "FEESCHED", Row("FeeId", 1, "ProcCodeId", 10, "FeeSchedId", 1, "Amt", 95.5m));

                Assert.True(folder.Run(kind == G4 ? "DrameTia.Database.Pelnero.G4" : "DrameTia.Database.EzDental", task));
                // Posted values are sorted by their position in the expected list, so posting
                // order does not matter: Op Two then Op One sorts to Op One, Op Two. A value not
                // in the list gets index -1 and sorts first. A missing or repeated value changes
                // the length, so either one fails the comparison.
                Assert.Equal(expected.Split(','), folder.Values(url, field).OrderBy(r => System.Array.IndexOf(expected.Split(','), r)));
            }
        }

        /// <summary>The EzDental and G4 jobs over the day's working set (GetFreshData: APPT, PAT_DAT, PROC_LOG, ADDRESS, AGING_DA).</summary>
        [Theory]
        [InlineData(EzDental, "PatientAccounting.GetPatientAccounting", "/api/opendental/patient_accounting", "patient_portion", "90")]
        [InlineData(EzDental, "Patients.GetPatients", "/api/practicemanagement/patients", "reference_id", "31,32")]
        [InlineData(EzDental, "Patients.GetPatients Appointments.GetAppointments", "/api/pelnero/appointments", "reference_id", "41,42")]
        [InlineData(EzDental, "Patients.GetPatients Appointments.GetAppointments", "/api/pelnero/ez_broken_appointments", "reference_id", "43")]
        [InlineData(EzDental, "Procedures.GetProcedures", "/api/pelnero/appointments/procedures", "ADA_code", "D1110")]
        [InlineData(EzDental, "HistoricalData.GetAppointments", "/api/practicemanagement/historical_appointments", "procedures", Prophylaxis)]
        [InlineData(EzDental, "Recall.GetRecall", "/api/practicemanagement/recalls", "PatId_RecallId", "31.1")]
        [InlineData(EzDental, "CleanOld.CleanIt", "/api/practicemanagement/sync/appointments", "reference_id", "41,42")]
        [InlineData(G4, "Patients.GetPatients", "/api/practicemanagement/patients", "reference_id", "31,32")]
        [InlineData(G4, "Appointments.GetAppointments", "/api/pelnero/appointments", "reference_id", "41,42")]
        [InlineData(G4, "Procedures.GetProcedures", "/api/pelnero/appointments/procedures", "CodeId", "D1110")]
        [InlineData(G4, "PatientAccounting.GetPatientAccounting", "/api/opendental/patient_accounting", "total_due", "150")]
        [InlineData(G4, "HistoricalData.GetAppointments", "/api/practicemanagement/historical_appointments", "procedures", Prophylaxis)]
        [InlineData(G4, "Recall.GetRecall", "/api/practicemanagement/recalls", "PatId_RecallId", "31.1")]
        [InlineData(G4, "CleanOld.CleanIt", "/api/practicemanagement/sync/appointments", "appointment_id", "41,42")]
        public void EachJobReadsTheDaysFilesAndPostsItsRows(string kind, string task, string url, string field, string expected)
        {
            using (var folder = Practice(kind))
            {
                // The day's files are written before GetFreshData, so the store loads this
                // fixture's rows.
                WriteDaysFiles(Data);
                if (kind == G4) Database.Pelnero.G4.DataQuickStore.GetFreshData(); else Database.EzDental.DataQuickStore.GetFreshData();

                Assert.True(folder.Run(kind == G4 ? "DrameTia.Database.Pelnero.G4" : "DrameTia.Database.EzDental", task));
                // The values are sorted and joined, so order does not matter. The expected numbers
                // match the fixture: total_due 150 is the aging 120 plus 30, and patient_portion
                // 90 is that 150 less the claim's 60 estimate. Recalls post PatId and RecallId as
                // 31.1. Appointment 40 is four years old, older than the three-month
                // MinimumRecordDate that Practice sets, and is not expected. Appointment 43, with
                // status 100, is expected only among the broken appointments.
                Assert.Equal(expected, string.Join(",", folder.Values(url, field).OrderBy(r => r)));
            }
        }

        /// <summary>A data file that can't be read gives no table, and the job that reads it fails instead of sending nothing as done.</summary>
        [Theory]
        [InlineData(EzDental, "Locations", "GetLocations", "RSC_DAT")]
        [InlineData(EzDental, "PatientAccounting", "GetPatientAccounting", "CLAIM")]
        [InlineData(EzDental, "ProcedureCodes", "GetProcedureCodes", "FEESCHED")]
        [InlineData(EzDental, "Appointments", "GetAppointments", "APPT")]
        [InlineData(G4, "Appointments", "GetAppointments", "APPT")]
        public void AMissingDataFileFailsTheJobThatReadsIt(string kind, string className, string method, string table)
        {
            using (Practice(kind))
            {
                WriteDaysFiles(Data);
                // WriteDaysFiles leaves out FEESCHED, so it is added here. Every table named in
                // the rows then exists, and the delete below removes exactly one file.
                Write(Data, "FEESCHED", Row("FeeId", 1, "ProcCodeId", 10, "FeeSchedId", 1, "Amt", 95.5m));
                // File.Delete raises no error for an absent file, so this relies on each layout
                // naming its file as the table name plus .DAT. Data ends in a separator, so plain
                // concatenation forms the path.
                File.Delete(Data + table + ".DAT");
                // GetFreshData runs after the delete, so a store that reads the deleted table,
                // such as APPT, is loaded without it.
                if (kind == G4) Database.Pelnero.G4.DataQuickStore.GetFreshData(); else Database.EzDental.DataQuickStore.GetFreshData();

                // The job class is found by name in the service assembly and its method by name
                // alone. GetMethod returns only public methods and throws if the name is
                // overloaded.
                var task = typeof(Program).Assembly.GetType((kind == G4 ? "DrameTia.Database.Pelnero.G4." : "DrameTia.Database.EzDental.") + className).GetMethod(method);
                // Invoke with a null target needs a static method. The first argument is true, the
                // second is 1, and the rest take their declared defaults; a parameter with no
                // default would get DBNull.Value and fail the call. The bool result must be false.
                Assert.False((bool)task.Invoke(null, task.GetParameters().Select((p, i) => i == 0 ? (object)true : i == 1 ? 1 : p.DefaultValue).ToArray()));
            }
        }

        /// <summary>G4's accounting fails when the server refuses it, so the sync is not stamped.</summary>
        [Fact]
        public void G4AccountingThatTheServerRefusesFails()
        {
            using (var folder = Practice(G4))
            {
                WriteDaysFiles(Data);
                Database.Pelnero.G4.DataQuickStore.GetFreshData();
                // An empty marker for the patient_accounting endpoint is written under the
                // folder's server/refused path before the run.
                File.WriteAllText(folder.Path + "server/refused/patient_accounting", "");
                // MediumWait is cut to 1, alongside the ShortWait that Practice sets, to keep the
                // job's waits short.
                Config.MediumWait = 1;

                Assert.False(folder.Run("DrameTia.Database.Pelnero.G4", "PatientAccounting.GetPatientAccounting"));
            }
        }

        /// <summary>G4 recalls take their own type when the practice defines none, one type per recall.</summary>
        [Fact]
        public void G4RecallsTakeThePatientsOwnTypeOfThatRecall()
        {
            using (var folder = Practice(G4))
            {
                WriteDaysFiles(Data);
                // This replaces the fixture's single PatId 0 type with two types for patient 31.
                // Patient 31's pending recall has RecallId 1, so only Prophy, the RecallId 1 type,
                // is expected, and Perio, RecallId 2, is not.
                Write(Data, "RECTYPE", Row("RecallId", 1, "PatId", 31, "Name", "Prophy", "Qty", 6, "Status", 1), Row("RecallId", 2, "PatId", 31, "Name", "Perio", "Qty", 3, "Status", 1));
                Database.Pelnero.G4.DataQuickStore.GetFreshData();

                Assert.True(folder.Run("DrameTia.Database.Pelnero.G4", "Recall.GetRecall"));
                Assert.Equal(new[] { "Prophy" }, folder.Values("/api/practicemanagement/recalls", "Type"));
            }
        }

        /// <summary>Quarera's initial run sends the families' aging and then the appointments, each under its PostType.</summary>
        [Theory]
        [InlineData(EzDental, "DrameTia.Database.EzDental.Quarera")]
        [InlineData(G4, "DrameTia.Database.Pelnero.G4.Quarera")]
        public void QuareraGetsTheFamiliesAgingAndTheAppointments(string kind, string type)
        {
            using (var folder = Practice(kind))
            {
                WriteDaysFiles(Data);

                // DoQuarera is found and called by name as a static method with the single
                // argument Initial, and its result is cast to bool.
                Assert.True((bool)typeof(Program).Assembly.GetType(type).GetMethod("DoQuarera").Invoke(null, new object[] { "Initial" }));
                var posts = folder.Received("/flow/saveCustomerData/").Select(Newtonsoft.Json.Linq.JObject.Parse).ToArray();
                Assert.Equal(new[] { "AGINGDATA", "APPOINTDATA" }, posts.Select(p => (string)p["AcctDetails"]["PostType"]));
                Assert.Equal("31,32", string.Join(",", posts[0]["Results"].Select(r => (string)r["PatientId"]).OrderBy(r => r)));
                // The balance field has a different name for each kind: age_all_int for G4 and
                // Balance for EzDental. The value 150 matches guarantor 31's aging of 120 plus 30.
                Assert.Equal("150", (string)posts[0]["Results"].First(r => (string)r["PatientId"] == "31")[kind == G4 ? "age_all_int" : "Balance"]);
            }
        }

        /// <summary>
        /// After the initial sync has indexed what it sent, EzDental's incremental run reads the
        /// files from the first row in that index, not from the top, and sends the appointment that changed.
        /// </summary>
        [Fact]
        public void TheIncrementalRunResumesFromTheIndexTheInitialSyncSaved()
        {
            // LastUpdate is cleared, and the clinic's registry LastUpdate is set an hour back in
            // the same yyyy-MM-dd HH:mm:ss form the other stamps use.
            Scheduling.LastUpdate = "";
            PridaNor.Helpers.RegistryUtils.SetValue("Clinic-1", "LastUpdate", DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss"));
            using (var folder = Practice(EzDental))
            {
                WriteDaysFiles(Data);
                // With UpdateOnly false, the store holds all four APPT rows, 40 to 43, after the
                // first load, as the assertion after the initial run checks.
                Database.EzDental.DataQuickStore.UpdateOnly = false;
                Database.EzDental.DataQuickStore.GetFreshData();
                Assert.True(folder.Run("DrameTia.Database.EzDental", "Patients.GetPatients Appointments.GetAppointments"));
                Assert.Equal("40,41,42,43", string.Join(",", Database.EzDental.DataQuickStore.appointments.Rows.Cast<DataRow>().Select(r => (string)r["AppointmentId"])));

                // Rewriting with firstHour 10 changes only appointment 41, whose start moves from
                // 9:00 to 10:00.
                WriteDaysFiles(Data, firstHour: 10);
                new Jobs.EzDental.UpdatesForServer().Execute(null).Wait();
                Assert.Equal("41,42,43", string.Join(",", Database.EzDental.DataQuickStore.appointments.Rows.Cast<DataRow>().Select(r => (string)r["AppointmentId"])));
                // Posts from both runs accumulate: 41 and 42 from the initial run, then 41 again
                // for the changed appointment only.
                Assert.Equal(new[] { "41", "42", "41" }, folder.Values("/api/pelnero/appointments", "reference_id"));
                Assert.EndsWith(" 10:00:00", folder.Values("/api/pelnero/appointments", "start_at").Last());
            }
        }

        /// <summary>
        /// Data keeps a trailing separator so file names can be appended directly. xUnit runs the
        /// tests of the service collection one at a time, which lets them share this folder.
        /// </summary>
        private static readonly string Data = Path.Combine(Path.GetTempPath(), "practicefiles") + Path.DirectorySeparatorChar;

        /// <summary>An install folder whose office reads the (emptied) folder Data, its table layouts loaded.</summary>
        private static ServiceFolder Practice(string office)
        {
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
            Directory.CreateDirectory(Data);
            // The configuration names Clinic-1, sets RawDataPath to Data without its trailing
            // separator, and puts the given office line, such as G4 or EzDental from Offices, on a
            // line of its own.
            var folder = new ServiceFolder("[Clinic-1]\nAPIToken=token-1\nClinicEnabled=true\nRawDataPath=" + Data.TrimEnd(Path.DirectorySeparatorChar) + "\n" + office + "\n");
            Database.ParseFile.Definitions.LoadTableDefinitions(Settings.Office.GetOffice(1));
            Config.ShortWait = 10;
            SyncSettings.GarleVan.MinimumRecordDate = DateTime.Now.AddMonths(-3).ToString("yyyy-MM-dd HH:mm:ss");
            return folder;
        }

        /// <summary>
        /// These are the expected procedures of the historical appointment. D1110 and Prophylaxis
        /// come from the code-10 row of PROC_CO2, which appointment 41 and its PROC_LOG row
        /// reference.
        /// </summary>
        private const string Prophylaxis = "[{\"code\":\"D1110\",\"description\":\"Prophylaxis\",\"procedure_fee\":\"\",\"is_hygiene\":\"0\"}]";

        /// <summary>A family of two with an old appointment, one ahead, one past and one broken, their address, aging, procedure log, claim and recall, and an operatory.</summary>
        private static void WriteDaysFiles(string data, int firstHour = 9)
        {
            DateTime today = DateTime.Today;
            // Appointment 40 is four years back. Appointment 41 is three days ahead at firstHour,
            // with an amount and code 10. Appointment 42 is twenty days back in operatory 3.
            // Appointment 43 has no date or time and has status 100. Columns left out of a row
            // stay zero.
            Write(Data, "APPT", Row("AppointmentId", 40, "PatientId", 31, "Date", today.AddYears(-4), "Time", new TimeSpan(8, 0, 0), "AppointLen", 30, "ProviderId", 2, "OperatoryId", 1, "Status", 1, "CreatedDate", today.AddYears(-4), "ModifiedDate", today.AddYears(-4)),
                Row("AppointmentId", 41, "PatientId", 31, "Date", today.AddDays(3), "Time", new TimeSpan(firstHour, 0, 0), "AppointLen", 60, "ProviderId", 2, "OperatoryId", 1, "Status", 1, "CreatedDate", today.AddDays(-5), "ModifiedDate", today, "Amount", 95m, "CodeId1", 10, "CodeType1", 0),
                Row("AppointmentId", 42, "PatientId", 32, "Date", today.AddDays(-20), "Time", new TimeSpan(14, 0, 0), "AppointLen", 30, "ProviderId", 2, "OperatoryId", 3, "Status", 1, "CreatedDate", today.AddDays(-40), "ModifiedDate", today.AddDays(-20)),
                Row("AppointmentId", 43, "PatientId", 31, "ProviderId", 2, "Status", 100, "CreatedDate", today.AddDays(-9), "ModifiedDate", today.AddDays(-1)));
            Write(Data, "PAT_DAT", Row("PatientId", 31, "FamilyId", 31, "GuarId", 31, "LastName", "Hale", "FirstName", "Hope", "BirthDate", new DateTime(1988, 8, 8), "AddressId", 51),
                Row("PatientId", 32, "FamilyId", 31, "GuarId", 31, "LastName", "Hale", "FirstName", "Hank", "BirthDate", new DateTime(2012, 2, 2), "AddressId", 51));
            Write(Data, "ADDRESS", Row("AddressId", 51, "Street", "4 Pine", "City", "Springfield", "PtrCount", 2));
            // Write keeps only keys that match a layout column and drops the rest without error,
            // so GuaratorId must match the AGING_DA layout's spelling.
            Write(Data, "AGING_DA", Row("GuaratorId", 31, "Aging0to30", 120m, "Aging31to60", 30m, "LastPayDate", today.AddDays(-3)));
            Write(Data, "PROC_LOG", Row("ProcedureId", 61, "PatientId", 31, "AppointmentId", 41, "ProcCodeId", 10, "Date", today.AddDays(-1), "Status", 1, "Amount", 95m));
            Write(Data, "CLAIM", Row("ClaimId", 71, "GuarId", 31, "TotalBilled", 95m, "Estimate", 60m));
            Write(Data, "PROC_CO2", Row("CodeId", 10, "ADACode", "D1110", "Description", "Prophylaxis", "ApptType", 1));
            // The second pending recall belongs to patient 77, who has no PAT_DAT row. Only 31.1
            // is expected from the recall jobs.
            Write(Data, "RECPEND", Row("PatId", 31, "RecallId", 1, "SetDate", today.AddDays(-2), "DueDate", today.AddMonths(5), "PriorDate", today.AddMonths(-1)), Row("PatId", 77, "RecallId", 1, "SetDate", today.AddDays(-2)));
            // PatId 0 makes this the only type not tied to a patient; the G4 recall test replaces
            // it with per-patient types.
            Write(Data, "RECTYPE", Row("RecallId", 1, "PatId", 0, "Name", "Prophy", "Qty", 6, "Status", 1));
            Write(Data, "RSC_DAT", Row("RscId", 1, "Type", 3, "Title", "Op One"));
        }
    }
}
