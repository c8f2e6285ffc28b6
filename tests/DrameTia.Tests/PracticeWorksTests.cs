using System;
using System.Linq;
using Xunit;

namespace DrameTia.Tests
{
    /// <summary>
    /// PracticeWorks jobs over ODBC through the driver name "Pervasive ODBC Client Interface" against the
    /// practice database's stand-in (stubs/PracticeWorksDB/start.sh), whose login comes from the PG* settings.
    /// The queries in Pervasive forms no stand-in runs are listed in the README.
    /// </summary>
    [Collection("service")]
    public class PracticeWorksTests
    {
        [Theory]
        [InlineData("Providers.GetProviders", "/api/practicemanagement/providers", "credentials", "DDS,RDH")]
        [InlineData("Locations.GetLocations", "/api/opendental/locations", "title", "Operatory 1,Hygiene room")]
        [InlineData("Languages.GetLanguages", "/api/opendental/languages", "codes", "eng")]
        [InlineData("Users.GetUsers", "/api/opendental/pm_users", "name", "Alma Reyes,Bo Sato")]
        [InlineData("ProcedureCodes.GetProcedureCodes", "/api/practicemanagement/procedure_codes", "is_hygiene", "0,1")]
        [InlineData("PatientAccounting.GetPatientAccounting", "/api/practicemanagement/patient_accounting", "patient_portion", "220.00")]
        [InlineData("CleanOld.CleanIt", "/api/practicemanagement/sync/patients", "reference_id", "21,22")]
        [InlineData("Definitions.GetDefinitions", "/api/practicemanagement/appointment_statuses", "code", "Unconfirmed,Confirmed,Texted,Emailed,LeftMessage")]
        public void EachJobTheStandInRunsReadsTheDatabaseAndPostsItsRows(string task, string url, string field, string expected)
        {
            using (var folder = new ServiceFolder("[Clinic-1]\nAPIToken=token-1\n" + Offices.PracticeWorks + "\n"))
            {
                Config.ShortWait = 10;
                Config.SyncCounter = 5;
                Assert.True(folder.Run("DrameTia.Database.PracticeWorks", task));
                Assert.Equal(expected.Split(','), folder.Values(url, field).OrderBy(r => Array.IndexOf(expected.Split(','), r)));
            }
        }
    }
}
