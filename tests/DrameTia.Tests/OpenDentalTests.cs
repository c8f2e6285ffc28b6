/*
 * Runs OpenDental sync jobs against a MySQL practice database and a local sync server, then checks
 * the JSON pages the server received. Each test builds a fresh ServiceFolder from the Office
 * settings and shortens the static Config waits. It then runs a space-separated task list and
 * reads the posted rows back by URL path and field. The incremental test edits appointment 103
 * directly between two runs, and the failure test points the office at another port.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace DrameTia.Tests
{
    /// <summary>OpenDental jobs against the practice database's stand-in (stubs/OpenDentalDB/start.sh).</summary>
    [Collection("service")]
    public class OpenDentalTests
    {
        /// <summary>
        /// Clinic-1 gets the API token the sync server knows plus the OpenDental database settings,
        /// which include the exact text DbPort=3306 that the connection-failure test replaces.
        /// </summary>
        private const string Office = "[Clinic-1]\nAPIToken=token-1\n" + Offices.OpenDental + "\n";

        /// <summary>
        /// Each row gives the tasks to run in one list, the URL path whose posted rows are read,
        /// the field to collect and the expected values, separated by commas; the empty entries in
        /// "80,," expect an empty value for patients 2 and 3.
        /// </summary>
        [Theory]
        [InlineData("Providers.GetProviders", "/api/opendental/providers", "last_name", "Smith,Jones")]
        [InlineData("Locations.GetLocations", "/api/opendental/locations", "title", "Op 1,Hygiene")]
        [InlineData("Definitions.GetDefinitions", "/api/opendental/appointment_statuses", "title", "Confirmed,Left message,New patient")]
        [InlineData("Languages.GetLanguages", "/api/opendental/languages", "codes", "eng,spa")]
        [InlineData("Users.GetUsers", "/api/opendental/pm_users", "name", "Admin,FrontDesk")]
        [InlineData("Patients.GetPatients", "/api/opendental/patients", "last_name", "Miller,Miller,Garcia")]
        [InlineData("Appointments.GetAppointments", "/api/opendental/appointments", "reference_id", "101,102,103")]
        [InlineData("Appointments.GetAppointments Procedures.GetProcedures", "/api/opendental/appointments/procedures", "code", "D2740,D1110")]
        [InlineData("PatientAccounting.GetPatientAccounting", "/api/opendental/patient_accounting", "patient_portion", "100,75.5")]
        [InlineData("Patients.GetPatients Recall.GetRecall", "/api/practicemanagement/recalls", "type", "Prophy,Prophy")]
        [InlineData("HistoricalData.GetAppointments", "/api/opendental/historical_appointments", "total_fee", "1200,95")]
        [InlineData("ProcedureCodes.GetProcedureCodes", "/api/opendental/procedure_codes", "code", "D2740,D1110,D0150")]
        [InlineData("TreatmentPlans.GetTreatmentPlans", "/api/opendental/treatment_plan", "reference_id", "1003")]
        [InlineData("Insurance.GetInsurance", "/api/opendental/insurance", "group_name", "Acme Corp,Beta LLC")]
        [InlineData("Patients.GetPatients CleanOld.CleanIt", "/api/practicemanagement/sync/appointments", "reference_id", "101,102,103")]
        [InlineData("Patients.GetPatients CleanOld.CleanIt", "/api/practicemanagement/sync/providers", "reference_id", "1,2")]
        [InlineData("Patients.GetPatients CleanOld.CleanIt", "/api/practicemanagement/sandbox/patients", "reference_id", "1,1,2,2,3,3")]
        [InlineData("InsuranceUtilization.GetInsuranceUtilization", "/api/opendental/insurance_utilization", "patient_reference_id", "1,2,3")]
        [InlineData("InsuranceUtilization.GetInsuranceUtilization", "/api/opendental/insurance_utilization", "primary_payments", "80,,")] // patient 2 shares patient 1's plan, not its claim
        [InlineData("UserQueries.GetUserQueries", "/api/opendental/favorite_reports_s", "LogText", "SELECT * FROM patient")]
        public void EachJobReadsTheDatabaseAndPostsItsRows(string tasks, string url, string field, string expected)
        {
            // The folder's office answers with a page limit of 2, so jobs with more rows post
            // several pages, which Values joins.
            using (var folder = new ServiceFolder(Office))
            {
                // Config is static, so each test sets its own waits; the "service" collection
                // keeps these tests from running in parallel.
                Config.ShortWait = 10;
                Config.SyncCounter = 5;
                Assert.True(folder.Run("DrameTia.Database.OpenDental", tasks));
                // Received values are sorted by their position in the expected list, so page order
                // doesn't matter but counts do. For "Miller,Miller,Garcia", the values Garcia,
                // Miller, Miller get indexes 2, 0, 0 and sort to Miller, Miller, Garcia. A value
                // not listed gets -1, sorts first and fails the match.
                Assert.Equal(expected.Split(','), folder.Values(url, field).OrderBy(r => System.Array.IndexOf(expected.Split(','), r)));
            }
        }

        [Fact]
        public void AnIncrementalSyncSendsOnlyWhatChangedSinceTheLastUpdate()
        {
            using (var folder = new ServiceFolder(Office))
            {
                Config.ShortWait = 10;
                // The last update is stamped as now, before the database is touched, so the later
                // change to 103 falls after it.
                Scheduling.LastUpdate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // InitialSync 0 goes into the task list, so this run and the next are not initial
                // syncs.
                Assert.True(folder.Run("DrameTia.Database.OpenDental", "Appointments.GetAppointments", 0));
                using (var connection = new MySql.Data.MySqlClient.MySqlConnection("server=127.0.0.1;Uid=opendental;database=opendental;SslMode=none"))
                {
                    connection.Open();
                    // Moving DateTStamp a minute past now makes appointment 103 newer than the
                    // stored last update.
                    new MySql.Data.MySqlClient.MySqlCommand("UPDATE appointment SET Confirmed = 11, DateTStamp = NOW() + INTERVAL 1 MINUTE WHERE AptNum = 103", connection).ExecuteNonQuery();
                    Assert.True(folder.Run("DrameTia.Database.OpenDental", "Appointments.GetAppointments", 0));
                    // Confirmed is set back to 10 so later tests read the sample value.
                    new MySql.Data.MySqlClient.MySqlCommand("UPDATE appointment SET Confirmed = 10 WHERE AptNum = 103", connection).ExecuteNonQuery();
                }
                string[] pages = folder.Received("/api/opendental/appointments");
                Assert.Equal(new[] { "101", "102" }, JObject.Parse(pages[0])["data"].Select(row => (string)row["reference_id"]));
                Assert.Equal(new[] { "103" }, JObject.Parse(pages[1])["data"].Select(row => (string)row["reference_id"]));
            }
        }

        /// <summary>The server's web-scheduled appointments and custom reports are fetched and read.</summary>
        [Fact]
        public void TheServersNewAppointmentsAndCustomReportsAreFetched()
        {
            using (var folder = new ServiceFolder(Office))
            {
                System.IO.File.WriteAllText(folder.Path + "server/new_appointments.json", "{\"data\":[{\"reference_id\":\"od-1-42\",\"patient_id\":\"1\"," +
                    "\"start_at\":\"2027-01-15T10:00:00.000000Z\",\"end_at\":\"2027-01-15T10:45:00.000000Z\"}]}");
                Assert.True(folder.Run("DrameTia.Database.OpenDental", "WebScheduleAppointments.GetAppointments GetCustomReports.GetReports"));
                Assert.Single(folder.Received("/api/opendental/new_appointments"));
                Assert.Single(folder.Received("/api/opendental/custom_reports"));
            }
        }

        [Fact]
        public void ADatabaseThatRefusesTheConnectionFailsTheJob()
        {
            // Only the port changes, so the job tries the same database and login on 3399.
            using (var folder = new ServiceFolder(Office.Replace("DbPort=3306", "DbPort=3399")))
            {
                // Both waits are shortened so the failing run doesn't hold up the suite.
                Config.ShortWait = 10;
                Config.LongWait = 10;
                Assert.False(folder.Run("DrameTia.Database.OpenDental", "Providers.GetProviders"));
                // The failed read posts no body at all, not even an empty page.
                Assert.Empty(folder.Received("/api/opendental/providers"));
            }
        }
    }
}
