/*
 * Reads from the sync server with an HTTP GET that carries the office's bearer token, or
 * Config.BearerToken when the office has none. GetAssignedWrite deserializes the AssignedWrite
 * reply into RootObject. GetUpdates and GetMessages take the data array of the updates and
 * messages endpoints and log each item. LastSync holds last-sync marks as static strings.
 */
using DrameTia.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;
using System.Text;

namespace DrameTia.JSONDataSources
{
    /// <summary>
    /// What the sync server says to the service: its assignment, and the updates and messages
    /// waiting for an office.
    /// </summary>
    public static class HttpRequestService
    {
        /// <summary>
        /// Shape of the AssignedWrite reply: Json.NET fills data from the top-level "data" key.
        /// </summary>
        public class RootObject
        {
            public Data data { get; set; }
        }

        /// <summary>
        /// Every value is held as a string, numbers and flags included. Json.NET matches keys to
        /// these names without regard to case and leaves absent keys null.
        /// </summary>
        public class Data
        {
            public string host { get; set; }
            public string server_load { get; set; }
            public string sync_check { get; set; }
            public string sync_interval_read { get; set; }
            public string sync_interval_write { get; set; }
            public string pagination_limit { get; set; }
            public string apird_token { get; set; }
            public string office_id { get; set; }
            public string sync { get; set; }
            public string url { get; set; }
            public string service_command { get; set; }
            public string extra { get; set; }
            public string tray_command { get; set; }
            public string operating_mode { get; set; }
            public string ignore_locations { get; set; }
            public string tray_url { get; set; }
            public string updater_url { get; set; }
            public string custom_connector { get; set; }
            public LastSyncData last_sync { get; set; }
        }

        public class LastSyncData
        {
            public string patients { get; set; }
            public string accounting { get; set; }
            public string appointments { get; set; }
            public string procedures { get; set; }
            public string recall { get; set; }
            public string historical { get; set; }
            public string insurance { get; set; }
            public string updates { get; set; }
            public string clean { get; set; }
        }

        public static RootObject GetAssignedWrite(Office office)
        {
            // A reply that is not JSON of this shape makes Json.NET throw to the caller.
            return JsonConvert.DeserializeObject<RootObject>(Get(SyncSettings.GarleVan.AssignedWrite, office));
        }

        /// <summary>The updates the server holds for the office, each logged.</summary>
        public static JArray GetUpdates(Office office)
        {
            return Items(SyncSettings.GarleVan.AssignedSyncServer + "/api/connector/updates", office, "Update");
        }

        /// <summary>The messages the server holds for the office, logged (always, with Verbose).</summary>
        public static JArray GetMessages(Office office, bool Verbose = true)
        {
            return Items(SyncSettings.GarleVan.AssignedSyncServer + "/api/connector/messages", office, "Message", Verbose);
        }

        private static JArray Items(string url, Office office, string kind, bool Verbose = true)
        {
            // A reply without data, or whose data is not an array, gives an empty array rather
            // than null, so callers can loop without a check. A body that is not a JSON object
            // makes JObject.Parse throw.
            JArray items = JObject.Parse(Get(url, office))["data"] as JArray ?? new JArray();
            foreach (JToken item in items)
            {
                // With Verbose each item is logged at level 1, otherwise at level 5.
                Program.WriteLine(kind + " from server for " + office.ClinicName + ": " + item.ToString(Formatting.None), true, Verbose ? 1 : 5);
            }
            return items;
        }

        private static string Get(string url, Office office)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // 100000 ms, the same 100 s that HttpWebRequest uses by default.
            request.Timeout = 100000;
            // The office's token wins. A null office or an empty token falls back to the shared
            // Config.BearerToken, and with neither, no Authorization header is sent.
            string token = string.IsNullOrEmpty(office?.BearerToken) ? Config.BearerToken : office.BearerToken;
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            }
            // GetResponse throws WebException on a non-success status or a timeout, so errors
            // reach the caller rather than coming back as text.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>The last-sync marks assigned_write gave.</summary>
    public static class LastSync
    {
        public static string patients;
        public static string accounting;
        public static string appointments;
        public static string procedures;
        public static string recall;
        public static string historical;
        public static string insurance;
        public static string updates;
        public static string clean;
    }
}
