/*
 * Registers the three status codes that the appointment queries emit in reference_status: 209
 * Unconfirmed, 211 Confirmed and 210 Left Voicemail. It posts a fixed JSON body to the
 * appointment_statuses endpoint of the assigned sync server and reads nothing from the database.
 * The method returns true only when PostJSONData answers exactly "OK", and false on any other
 * response or on an exception. initialSync is not used.
 */
using Quartz;
using DrameTia.JSONDataOutput;
using System;
using DrameTia.Settings;

namespace DrameTia.Database.Dolphin
{
	class Definitions
	{
		public static bool GetDefinitions(bool initialSync = false, int CurrentClinic = 1)
		{
			Program.WriteLine("Adding some appointment_statuses manually", false, 1, false);
			// Each code appears twice, in reference_status and in code, both as strings. The meta
			// block is sent unchanged on every call.
			var sendDto = @"{
                                                        ""data"": [
                                                        {
                                                            ""reference_status"": ""209"",
                                                            ""category"": ""2"",
                                                            ""title"": ""Unconfirmed"",
                                                            ""code"": ""209""
                                                        },
                                                        {
                                                            ""reference_status"": ""211"",
                                                            ""category"": ""2"",
                                                            ""title"": ""Confirmed"",
                                                            ""code"": ""211""
                                                        },
                                                        {
                                                            ""reference_status"": ""210"",
                                                            ""category"": ""2"",
                                                            ""title"": ""Left Voicemail"",
                                                            ""code"": ""210""
                                                        }
                                                        ],
                                                        ""meta"": {
                                                        ""FirstRecord"": 0,
                                                        ""LastRecord"": 8,
                                                        ""Page"": 1,
                                                        ""Sync"": null
                                                        }
                                                    }";
			try
			{
				var response = "";
				// Posts to the server in SyncSettings.GarleVan.AssignedSyncServer, passing
				// CurrentClinic through.
				response = PostJsonToServer.PostJSONData(
					SyncSettings.GarleVan.AssignedSyncServer + "/api/practicemanagement/appointment_statuses", 
					sendDto, 1, CurrentClinic);

				// Any response other than exactly "OK" is logged and counted as failure.
				if (response != "OK")
				{
					Program.WriteLine("While posting to server, response was: " + response, false, 1, false);
					return false;
				}
			}
			catch (Exception e)
			{
				// Exceptions are reported with clinic 1's bearer token, whichever clinic was being
				// synced.
				PridaNor.Errors.GeneralException(e, "Dolphin", "Appointment Statuses", "", Office.GetOffice(1).BearerToken, "DrameTia.log");                
				return false;
			}

			return true;
		}
	}
}
