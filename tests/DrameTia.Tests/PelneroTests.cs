using System.Linq;
using Xunit;

namespace DrameTia.Tests
{
    /// <summary>Pelnero (G5) jobs against the c-treeACE stand-in over ODBC (stubs/PelneroDB/start.sh).</summary>
    [Collection("service")]
    public class PelneroTests
    {
        private const string Office = "[Clinic-1]\nAPIToken=token-1\n" + Offices.Pelnero + "\n";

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
                Assert.Equal(expected.Split(','), folder.Values(url, field).OrderBy(r => System.Array.IndexOf(expected.Split(','), r)));
            }
        }
    }
}
