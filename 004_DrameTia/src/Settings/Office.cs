using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace DrameTia.Settings
{
    /// <summary>
    /// One practice office, a [Clinic-N] section of Configuration.ini, with its run state.
    /// </summary>
    public class Office
    {
        public int id;
        public string ClinicName = "";
        public string ReferenceId = "";
        public string BearerToken = "";
        public string ClinicEnabled = "true";
        public string SoftwareName = "";
        public int PMSVersion;
        public string LastFullUpdate = "";
        public string IgnoreLocations;
        public string RdOfficeId = "";
        public string RawDataPath = "";
        public string QuareraAccountID;
        public string QuareraIntegrationKey;
        public string DbHostname = "";
        public string DbName = "";
        public string DbUserName = "";
        public string DbPassword = "";
        public string DbPort = "";
        public DataTable PatientIdList;
        public List<string> MissingPatientIds = new List<string>();
        public List<string> MissingAppointmentIds = new List<string>();

        /// <summary>The office of that clinic number, or null when there is none.</summary>
        public static Office GetOffice(int ClinicNum = 1)
        {
            return Config.Offices.FirstOrDefault(o => o.id == ClinicNum);
        }
    }
}
