/*
 * A single theory runs each Eaglesoft task by name against the clinic configured here. It compares
 * the values posted under one field of a URL with an expected list, ignoring order.
 */
using System.Linq;
using Xunit;

namespace DrameTia.Tests
{
    /// <summary>
    /// Eaglesoft jobs through the SQL Anywhere client's stand-in (stubs/SQLAnywhere) against the
    /// practice database's stand-in (stubs/EaglesoftDB/start.sh). The password is kept encrypted, as
    /// Configuration.ini keeps it.
    /// </summary>
    [Collection("service")]
    public class EaglesoftTests
    {
        /// <summary>
        /// The clinic section carries only the token, and the Offices.Eaglesoft string is appended
        /// as the office's part of the configuration.
        /// </summary>
        private const string Office = "[Clinic-1]\nAPIToken=token-1\n" + Offices.Eaglesoft + "\n";

        /// <summary>
        /// Expected lists may repeat a value, such as Dunn twice among the patients, and the number
        /// of posted values must match exactly.
        /// </summary>
        [Theory]
        [InlineData("Providers.GetProviders", "/api/practicemanagement/providers", "last_name", "Ford,Gray")]
        [InlineData("Locations.GetLocations", "/api/practicemanagement/locations", "title", "Chair 1,Chair 2")]
        [InlineData("Definitions.GetDefinitions", "/api/practicemanagement/appointment_statuses", "code", "Unconfrm,Confirmed,E-mailed,Voicemail,NotHome,Busy,Wait,Other")]
        [InlineData("Languages.GetLanguages", "/api/practicemanagement/languages", "codes", "eng")]
        [InlineData("Patients.GetPatients", "/api/practicemanagement/patients", "last_name", "Dunn,Dunn,Egan")]
        [InlineData("Appointments.GetAppointments", "/api/practicemanagement/appointments", "reference_id", "501,502,503")]
        [InlineData("Procedures.GetProcedures", "/api/practicemanagement/appointments/procedures", "reference_id", "501.1,502.1,503.1")]
        [InlineData("ProcedureCodes.GetProcedureCodes", "/api/practicemanagement/procedure_codes", "is_hygiene", "1,0,0")]
        [InlineData("PatientAccounting.GetPatientAccounting", "/api/practicemanagement/patient_accounting", "patient_portion", "130.00,40.00")]
        [InlineData("Recall.GetRecall", "/api/practicemanagement/recalls", "recall_interval", "6 MONTH,6 MONTH")]
        [InlineData("Insurance.GetInsurance", "/api/practicemanagement/insurance", "group_name", "Acme Corp,Beta LLC")]
        [InlineData("InsuranceUtilization.GetInsuranceUtilization", "/api/practicemanagement/insurance_utilization", "primary_used", "300.00")]
        [InlineData("HistoricalData.GetAppointments", "/api/practicemanagement/historical_appointments", "total_fee", "1100.00,90.00,85.00")]
        [InlineData("HistoricalData.GetProcedures", "/api/practicemanagement/historical_procedures", "code", "D2750,D1110,D0150")]
        [InlineData("CleanOld.CleanIt", "/api/practicemanagement/sync/appointments", "reference_id", "501,502,503")]
        public void EachJobReadsTheDatabaseAndPostsItsRows(string task, string url, string field, string expected)
        {
            using (var folder = new ServiceFolder(Office))
            {
                // ShortWait is lowered to 10 before each run, as in the other test classes.
                Config.ShortWait = 10;
                Assert.True(folder.Run("DrameTia.Database.Eaglesoft", task));
                // OrderBy is stable, so equal values such as the two Dunn stay together. Each
                // posted value goes to its first index in the expected list; a value not in the
                // list gets -1, sorts first and fails the comparison.
                Assert.Equal(expected.Split(','), folder.Values(url, field).OrderBy(r => System.Array.IndexOf(expected.Split(','), r)));
            }
        }
    }
}
