using DrameTia.Settings;

namespace DrameTia.Database.OpenDental
{
    class Languages
    {
        /// <summary>
        /// Sends the languages the clinic's patients speak (OpenDental keeps a code per patient).
        /// Returns false only on an error reply.
        /// </summary>
        public static bool GetLanguages(bool initialSync = false, int CurrentClinic = 1)
        {
            var office = Office.GetOffice(CurrentClinic);
            if (Config.stopProcess) return true;
            var resultString = DataConnection.ExecuteQuery("SELECT DISTINCT Language AS codes FROM patient WHERE CHAR_LENGTH(Language) > 1" + (Config.MultiClinic ? " AND ClinicNum = " + office.ReferenceId : ""),
                SyncSettings.GarleVan.PageSize, "Languages" + CurrentClinic, "/api/opendental/languages", false, true, 0, null, office.id);
            return !resultString.ToLower().Contains("error");
        }
    }
}
