namespace DrameTia.Database.Pelnero
{
    /// <summary>The practice keeps no patient language, so English is reported, as the G4 kind does.</summary>
    class Languages
    {
        public static bool GetLanguages(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess) return true;
            string response = JSONDataOutput.PostJsonToServer.PostJSONData(SyncSettings.GarleVan.AssignedSyncServer + "/api/pelnero/languages", "{\"data\":[{\"codes\":\"eng\"}]}", 1, CurrentClinic);
            return response == "OK";
        }
    }
}
