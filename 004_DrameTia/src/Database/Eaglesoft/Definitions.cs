/*
 * Publishes a fixed list of appointment statuses to the assigned sync server. The statuses are a
 * hard-coded JSON literal that is parsed, re-serialized and posted in one call. The method returns
 * true only when the server answers with the exact text OK. A non-OK reply is written to the
 * program log, and an exception during posting is handed to the shared error reporter; both return
 * false.
 */
using System;
using System.Data.SqlClient;
using PridaNor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrameTia.JSONDataOutput;
using DrameTia.Settings;

namespace DrameTia.Database.Eaglesoft
{
    class Definitions
    {
        /// <summary>
        /// Returns true on an accepted post and false on a rejected reply or a caught exception.
        /// The same literal payload is sent on every call, whatever the arguments are.
        /// </summary>
        public static bool GetDefinitions(bool initialSync = false, int CurrentClinic = 1)
        {
            // Holds eight status records, with reference_status running from 0 to 7 and category 2
            // on each. The meta block's LastRecord of 8 matches that count, so adding or removing
            // a record means keeping the two in step.
            var statusesJson = @"{
	                                    ""data"": [
	                                    {
		                                    ""reference_status"": ""0"",
		                                    ""category"": ""2"",
		                                    ""title"": ""Unconfirmed"",
		                                    ""code"": ""Unconfrm""
	                                    },
	                                    {
		                                    ""reference_status"": ""1"",
		                                    ""category"": ""2"",
		                                    ""title"": ""Appointment Confirmed"",
		                                    ""code"": ""Confirmed""
	                                    },

	                                    {
		                                    ""reference_status"": ""2"",
		                                    ""category"": ""2"",
		                                    ""title"": ""E-mailed Confirmation"",
		                                    ""code"": ""E-mailed""
	                                    },	                                    
	                                    {
		                                    ""reference_status"": ""3"",
		                                    ""category"": ""2"",
		                                    ""title"": ""Left Message"",
		                                    ""code"": ""Voicemail""
	                                    },
	                                    {
		                                    ""reference_status"": ""4"",
		                                    ""category"": ""2"",
		                                    ""title"": ""No Answer"",
		                                    ""code"": ""NotHome""
	                                    },
	                                    {
		                                    ""reference_status"": ""5"",
		                                    ""category"": ""2"",
		                                    ""title"": ""Phone Busy"",
		                                    ""code"": ""Busy""
	                                    },
	                                    {
		                                    ""reference_status"": ""6"",
		                                    ""category"": ""2"",
		                                    ""title"": ""Waiting for Callback"",
		                                    ""code"": ""Wait""
	                                    },
	                                    {
		                                    ""reference_status"": ""7"",
		                                    ""category"": ""2"",
		                                    ""title"": ""Other"",
		                                    ""code"": ""Other""
	                                    }
	                                    ],
	                                    ""meta"": {
		                                    ""FirstRecord"": 0,
		                                    ""LastRecord"": 8,
		                                    ""Page"": 1,
		                                    ""Sync"": null
	                                    }
                                    }
";

            // Parsing happens before the try block. A malformed literal therefore throws
            // JsonReaderException to the caller instead of being logged and turned into false.
            JObject statuses = JObject.Parse(statusesJson);

            // Re-serializing produces compact JSON, which drops the indentation and line breaks of
            // the verbatim literal before it is sent.
            var jsonString = JsonConvert.SerializeObject(statuses);

            try
            {


                string response = "";
                // The endpoint is built by appending the appointment_statuses route to the
                // configured sync server base address.
                response = PostJsonToServer.PostJSONData(SyncSettings.GarleVan.AssignedSyncServer + @"/api/practicemanagement/appointment_statuses", jsonString, 1);

                // Success is an exact, case-sensitive match on OK. Any other text, including an
                // empty reply, is logged with the reply appended and treated as failure.
                if (response != "OK")
                {
                    Program.WriteLine("While posting to server, response was: " + response, false);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Tags the report with Eaglesoft and Appointment Statuses and passes the office
                // bearer token along. The method then returns false rather than rethrowing.
                Errors.GeneralException(ex, "Eaglesoft", "Appointment Statuses", "", DrameTia.Settings.Office.GetOffice().BearerToken);
                return false;

            }


        }


    }
}
