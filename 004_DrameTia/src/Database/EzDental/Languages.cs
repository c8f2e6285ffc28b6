/*
 * Posts a fixed JSON payload to the languages endpoint of the assigned sync server and reports
 * success only when the server answers exactly "OK". The payload holds one language code and
 * paging meta for a single record.
 */
using System;
using PridaNor;
using DrameTia.Database.ParseFile;
using DrameTia.JSONDataOutput;
using DrameTia.Settings;

namespace DrameTia.Database.EzDental {
    class Languages {
        public static bool GetLanguages(bool initialSync = false, int CurrentClinic = 1)
        {
            var staticjson =
            @"{""data"":[{""codes"":""eng""}],""meta"":{""FirstRecord"":0,""LastRecord"":1,""TotalRecords"":1,""Page"":1,""Sync"":null}}";
            
            try
            {
                string response = "";
                response = PostJsonToServer.PostJSONData(SyncSettings.GarleVan.AssignedSyncServer + "/api/practicemanagement/languages", staticjson);
                if (response != "OK") {
                    Program.WriteLine("While posting to server, response was: " + response, false, 1);
                    return false;
                }
            }
            catch(Exception ex) {
                // Any exception is logged with office 1's bearer token, whatever CurrentClinic was
                // passed, and becomes a false result.
                Errors.GeneralException(ex, "EZDental", "Languages", "", Office.GetOffice(1).BearerToken, "DrameTia.log");
                return false;
            }
            return true;
        }
    }
}
