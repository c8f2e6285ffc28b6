namespace DrameTia.Database.Eaglesoft
{
    /// <summary>
    /// Eaglesoft keeps no patient language, so English is reported as the only one.
    /// </summary>
    class Languages
    {
        public static bool GetLanguages(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string result = DataConnection.ExecuteQuery("SELECT 'eng' AS codes", SyncSettings.GarleVan.PageSize, "Languages", "/api/practicemanagement/languages");
            return !result.ToLower().Contains("error");
        }
    }
}
