using DrameTia.Settings;

namespace DrameTia.JSONDataOutput
{
    public static class PostJsonToServer
    {
        /// <summary>
        /// Posts the JSON with the clinic's token, to the assigned sync host when the URL is
        /// relative ("/api/..."), gzip-compressed when [SyncOptions] PostCompressed is "true". Tries
        /// up to that many times; returns the server's answer ("OK" for a page it took) or
        /// "Error: ..." when every try failed.
        /// </summary>
        public static string PostJSONData(string url, string json, int Tries = 1, int CurrentClinic = 1)
        {
            if (url.StartsWith("/"))
            {
                url = SyncSettings.GarleVan.AssignedSyncServer + url;
            }
            else if (url.StartsWith("quarera/"))
            {
                // Quarera takes every kind at one address; the JSON's PostType names the kind.
                url = SyncSettings.Quarera.AssignedSyncServer;
            }
            Office office = Office.GetOffice(CurrentClinic);
            string token = string.IsNullOrEmpty(office?.BearerToken) ? Config.BearerToken : office.BearerToken;
            bool compressed = Config.INIConfig?["SyncOptions"]["PostCompressed"] == "true";
            string response = "";
            for (int attempt = 0; attempt < System.Math.Max(Tries, 1); attempt++)
            {
                response = PridaNor.Http.Post.PostMessage(url, json, token, "DrameTia.log", compressed);
                if (!response.StartsWith("Error:"))
                {
                    break;
                }
            }
            return response;
        }
    }
}
