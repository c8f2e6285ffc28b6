/*
 * Posts a fixed list of five appointment status definitions to the sync server's
 * appointment_statuses endpoint. The codes run from 0 to 4, all in category 2. Codes 0 and 1,
 * Unconfirmed and Confirmed, line up with the '0'/'1' reference_status the appointment queries
 * produce from "confirmed date". The other three name reminder actions. It returns true only when
 * the server answers exactly "OK".
 */
using System;
using DrameTia.Settings;

namespace DrameTia.Database.PracticeWorks
{
    class Definitions
    {
        /// <summary>
        /// The JSON is a constant, so every call sends the same body; neither parameter changes
        /// what is posted.
        /// </summary>
        public static bool GetDefinitions(bool initialSync = false, int CurrentClinic = 1)
        {
            //confirmed != null == true
            //hygiene id = 1 == is_hygiene: true

            const string jsonData = @"{
                                                        ""data"": [
                                                        {
                                                            ""reference_status"": ""0"",
                                                            ""category"": ""2"",
                                                            ""title"": ""Unconfirmed"",
                                                            ""code"": ""Unconfirmed""
                                                        },
                                                        {
                                                            ""reference_status"": ""1"",
                                                            ""category"": ""2"",
                                                            ""title"": ""Confirmed"",
                                                            ""code"": ""Confirmed""
                                                        },
                                                        {
                                                            ""reference_status"": ""2"",
                                                            ""category"": ""2"",
                                                            ""title"": ""Create Sticky For Texted"",
                                                            ""code"": ""Texted""
                                                        },
                                                        {
                                                            ""reference_status"": ""3"",
                                                            ""category"": ""2"",
                                                            ""title"": ""Create Sticky For Emailed"",
                                                            ""code"": ""Emailed""
                                                        },
                                                        {
                                                            ""reference_status"": ""4"",
                                                            ""category"": ""2"",
                                                            ""title"": ""Create Sticky For Left Message"",
                                                            ""code"": ""LeftMessage""
                                                        }
                                                        ],
                                                        ""meta"": {
                                                        ""FirstRecord"": 0,
                                                        ""LastRecord"": 2,
                                                        ""Page"": 1,
                                                        ""Sync"": null
                                                        }
                                                    }";
            try
            {
                string serverResponse = "";
                // The URL is the assigned sync server from settings with the endpoint path
                // appended as text, so the setting is expected to carry no trailing slash.
                serverResponse = JSONDataOutput.PostJsonToServer.PostJSONData(SyncSettings.GarleVan.AssignedSyncServer + @"/api/practicemanagement/appointment_statuses", jsonData);
                // Any body other than the exact string "OK" counts as failure, including a
                // differently cased "ok". The response is logged before returning false.
                if (serverResponse != "OK")
                {
                    Program.WriteLine("While posting to server, response was: " + serverResponse);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Failures such as a network error are reported with the bearer token of office 1
                // and turn into a false result instead of propagating.
                PridaNor.Errors.GeneralException(ex, "PracticeWorks", "Appointment Statuses", "", Office.GetOffice(1).BearerToken);
                return false;
            }
            
            return true;
        }
    }
}
