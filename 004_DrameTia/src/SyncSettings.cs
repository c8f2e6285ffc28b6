namespace DrameTia
{
    public static class SyncSettings
    {
        /// <summary>
        /// Kept as the text "false" rather than a bool, so readers compare strings. Quarera holds
        /// its own field of the same name.
        /// </summary>
        public static string InitialSyncCompleted = "false"; //override for GarleVan and Quarera

        public static class GarleVan
        {
            //Strings for Rest API URLs
            public static string AssignedWrite = "https://api.syncportal.example/api/servers/assigned_write";
            public static string AssignedSyncServer = "https://api.syncportal.example";

            public static float SyncServerLoad = 0;
            public static int PageSize = 500;
            public static int CurrentRows = 0;
            public static int TotalPages = 1;
            /// <summary>
            /// Static initializers run once, so this floor is fixed at three months before the day
            /// the class was first used. It does not move forward while the service keeps running.
            /// </summary>
            public static string MinimumRecordDate = System.DateTime.Today.AddMonths(-3).ToString("yyyy-MM-dd");
            /// <summary>
            /// Today has no time part, so the time always prints as 00:00:00. A ':' in a custom
            /// format becomes the current culture's time separator, and the year follows that
            /// culture's calendar.
            /// </summary>
            public static string HistoricalMinimumRecordDate = System.DateTime.Today.AddYears(-3).ToString("yyyy-MM-dd HH:mm:ss"); //for historical sync GarleVan
            public static int HistoricalMonthCount = 1;

            //Settings for response handling.
            public class FormattedJson
            {
                /// <summary>
                /// Newtonsoft.Json writes property names as declared, so these lowercase names go
                /// out unchanged.
                /// </summary>
                public System.Collections.ArrayList data { get; set; }
                public RecordMetadata meta { get; set; }
            }

            public class RecordMetadata
            {
                public int FirstRecord { get; set; }
                public int LastRecord { get; set; }
                public int TotalRecords { get; set; }
                public double QueryTime { get; set; }
                public string Page { get; set; }
                public string Sync { get; set; }
                public string PMS { get; set; }
                public string ComputerName { get; set; }
                public string PostingCompressed { get; set; }
                public string QueryRange { get; set; }
            }

            //Quarera item list sent using GarleVan integration. They need these details.
            public class QuareraAccountDetails
            {
                public string AccountID { get; set; }
                public string AccountName { get; set; }
                public string IntegrationKey { get; set; }
                public string PostType { get; set; }
            }
        }

        public static class Quarera
        {
            public static string QuareraEnabled = "false";

            public static string AssignedWrite = "https://api.syncportal.example/api/servers/assigned_write";
            public static string AssignedSyncServer = "https://data.staging.quarera.com/flow/saveCustomerData/";

            public static float SyncServerLoad = 0;
            public static int PageSize = 5000;
            public static int CurrentRows = 0;
            public static int TotalPages = 1;
            public static string MinimumRecordDate = System.DateTime.Today.AddMonths(-3).ToString("yyyy-MM-dd");
            public static string HistoricalMinimumRecordDate = System.DateTime.Today.AddYears(-3).ToString("yyyy-MM-dd HH:mm:ss");
            /// <summary>
            /// 36 months spans the same three years as HistoricalMinimumRecordDate, where GarleVan
            /// uses 1.
            /// </summary>
            public static int HistoricalMonthCount = 36;

            public static string LastUpdate = "2026-01-01"; //delta
            public static string LastDailyUpdate = "2026-01-01"; //daily delta
            public static string InitialSyncCompleted = "false"; //override for GarleVan and Quarera

            //Settings for response handling.
            public class FormattedJson
            {
                public System.Collections.ArrayList Results { get; set; }
                /// <summary>
                /// Inside Quarera this name resolves to Quarera.QuareraAccountDetails, not the
                /// GarleVan type of the same name. Newtonsoft.Json still serializes this public
                /// field, and each instance gets its own copy.
                /// </summary>
                public QuareraAccountDetails AcctDetails = new QuareraAccountDetails();
            }

            public class QuareraAccountDetails
            {
                public string AccountID = "PLACEHOLDER_ACCOUNT_ID";
                public string AccountName = "";
                public string IntegrationKey = "PLACEHOLDER_INTEGRATION_KEY";
                public string PostType = "";
            }
        }
    }
}
