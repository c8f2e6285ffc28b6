/*
 * Runs Pelnero (G5) sync jobs over ODBC and checks the rows the local sync server received. The
 * first theory runs one task per row against the sample data. The second adds rows with psql
 * before the run and removes them afterwards in a finally block, so later tests see only the
 * sample rows.
 */
using System.Linq;
using Xunit;

namespace DrameTia.Tests
{
    /// <summary>Pelnero (G5) jobs against the c-treeACE stand-in over ODBC (stubs/PelneroDB/start.sh).</summary>
    [Collection("service")]
    public class PelneroTests
    {
        /// <summary>
        /// Clinic-1 has token-1 and the Pelnero settings: version 50 and database PelneroSQL on
        /// port 6597 of 127.0.0.1.
        /// </summary>
        private const string Office = "[Clinic-1]\nAPIToken=token-1\n" + Offices.Pelnero + "\n";

        /// <summary>
        /// These rows have the same shape as the OpenDental rows, but each runs a single task;
        /// several of them post to opendental or practicemanagement paths.
        /// </summary>
        [Theory]
        [InlineData("Providers.GetProviders", "/api/practicemanagement/providers", "last_name", "Smith,Jones")]
        [InlineData("Locations.GetLocations", "/api/practicemanagement/locations", "title", "Op A,Op B")]
        [InlineData("Definitions.GetDefinitions", "/api/practicemanagement/appointment_statuses", "name", "Confirmed,Left message")]
        [InlineData("Languages.GetLanguages", "/api/pelnero/languages", "codes", "eng")]
        [InlineData("Patients.GetPatients", "/api/pelnero/patients", "last_name", "Baker,Baker,Cole")]
        [InlineData("Appointments.GetAppointments", "/api/pelnero/appointments", "reference_state", "255,253,236")]
        [InlineData("Procedures.GetProcedures", "/api/pelnero/appointments/procedures", "AdaCode", "D2740,D1110,D0120")]
        [InlineData("ProcedureCodes.GetProcedureCodes", "/api/practicemanagement/procedure_codes", "code", "D2740,D1110,D0120")]
        [InlineData("PatientAccounting.GetPatientAccounting", "/api/opendental/patient_accounting", "total_due", "150.00,55.00")]
        [InlineData("Recall.GetRecall", "/api/practicemanagement/recalls", "type", "Prophy,Perio")]
        [InlineData("Insurance.GetInsurance", "/api/opendental/insurance", "name", "Delta Dental")]
        [InlineData("HistoricalData.GetAppointments", "/api/opendental/historical_appointments", "reference_id", "201,202,203")]
        [InlineData("Proclog.GetProclog", "/api/pelnero/proclog", "procid", "302")]
        [InlineData("CleanOld.CleanIt", "/api/practicemanagement/sync/appointments", "reference_id", "201,202,203")]
        public void EachJobReadsTheDatabaseOverOdbcAndPostsItsRows(string task, string url, string field, string expected)
        {
            using (var folder = new ServiceFolder(Office))
            {
                Config.ShortWait = 10;
                Assert.True(folder.Run("DrameTia.Database.Pelnero", task));
                // Sorting by position in the expected list compares values and counts but ignores
                // page order; "Baker,Baker,Cole" needs exactly two Bakers and one Cole.
                Assert.Equal(expected.Split(','), folder.Values(url, field).OrderBy(r => System.Array.IndexOf(expected.Split(','), r)));
            }
        }

        /// <summary>Rows the practice adds beyond the sample ones are sent too.</summary>
        [Theory]
        [InlineData("HistoricalData.GetAppointments", "/api/opendental/historical_appointments", "reference_id", "204", // an appointment without codes
            "INSERT INTO admin.appt (apptid, patid, provid, opid, apptdate, timehr, timemin, apptlen) VALUES (204, 3, 'ABCD', 1, CURRENT_DATE - 3, 10, 0, 30); UPDATE admin.appt SET codeid2 = 2, codetype2 = 1 WHERE apptid = 201",
            "DELETE FROM admin.appt WHERE apptid = 204; UPDATE admin.appt SET codeid2 = 0, codetype2 = 0 WHERE apptid = 201")]
        [InlineData("Proclog.GetProclog", "/api/pelnero/proclog", "procid", "312", // a guarantor past the first 30000
            "INSERT INTO admin.fullproclog (procid, patid, guarid, apptid, proccodeid, codeid, chartstatus, procdate, provid, amt) VALUES (311, 30001, 30001, 0, 3, 3, 90, CURRENT_DATE - 300, 'ABCD', 70), (312, 30001, 30001, 0, 3, 3, 102, CURRENT_DATE - 5, 'ABCD', 70)",
            "DELETE FROM admin.fullproclog WHERE procid IN (311, 312)")]
        public void TheAddedRowsAreSent(string task, string url, string field, string expected, string add, string remove)
        {
            using (var folder = new ServiceFolder(Office))
            {
                // This call runs before the try, so if the insert fails, Sql's assertion throws
                // and no removal is attempted.
                Sql(add);
                try
                {
                    Config.ShortWait = 10;
                    Assert.True(folder.Run("DrameTia.Database.Pelnero", task));
                    // Contains is used instead of Equal because the sample rows are posted
                    // alongside the added ones; for proclog only procid 312 is checked, not 311.
                    Assert.Contains(expected, folder.Values(url, field));
                }
                finally
                {
                    // The removal runs even when the job or an assertion fails, which keeps the
                    // added appointment and proclog rows out of later tests.
                    Sql(remove);
                }
            }
        }

        /// <summary>Runs SQL in the stand-in as its owner (stubs/PelneroDB/start.sh).</summary>
        private static void Sql(string sql)
        {
            // psql connects through the socket directory /tmp on port 6597. ON_ERROR_STOP=1 makes
            // it stop at the first failing statement with a non-zero exit code. The SQL is wrapped
            // in double quotes, so it must not contain any.
            using (var psql = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("psql", "-h /tmp -p 6597 -U postgres -d PelneroSQL -v ON_ERROR_STOP=1 -qc \"" + sql + "\"") { UseShellExecute = false }))
            {
                // The test waits for psql to exit so the rows exist before the job reads them.
                psql.WaitForExit();
                Assert.Equal(0, psql.ExitCode);
            }
        }
    }
}
