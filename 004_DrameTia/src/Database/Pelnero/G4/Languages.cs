/*
 * Posts a fixed payload naming one language code, "eng", to the languages endpoint on the assigned
 * sync server. Any reply other than "OK" is logged and returns false. An exception is reported
 * through PridaNor.Errors with the office bearer token and also returns false.
 */
using System;
using DrameTia.JSONDataOutput;
using DrameTia.Properties;
using DrameTia.Database.ParseFile;
using System.ServiceProcess;
using DrameTia.Database;
using DrameTia.Settings;

namespace DrameTia.Database.Pelnero.G4
{
    class Languages
    {
        public static bool GetLanguages()
        {
            string languages = "{\"data\":[{\"codes\":\"eng\"}],\"meta\":{\"FirstRecord\":0,\"LastRecord\":1,\"TotalRecords\":1,\"Page\":1,\"Sync\":null}}";
            try
            {
                string response = "";
                response = PostJsonToServer.PostJSONData(DrameTia.SyncSettings.GarleVan.AssignedSyncServer + "/api/pelnero/languages", languages);
                if (response != "OK")
                {
                    Program.WriteLine("While posting to server, response was: " + response);
                    return false;
                }
            }
            catch (Exception e)
            {
                PridaNor.Errors.GeneralException(e, "Pelnero", "Appointment Statuses", "", DrameTia.Settings.Office.GetOffice().BearerToken, "DrameTia.log");
                return false;
            }
            return true;
        }
    }
}
