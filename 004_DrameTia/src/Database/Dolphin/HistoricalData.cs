/*
 * Sends one clinic's past appointments to the historical_appointments endpoint, covering 36 months
 * on an initial sync and starting from Scheduling.LastUpdate otherwise. It follows the pattern of
 * Appointments.GetAppointments, with Dolphin45 again choosing between a confirmed-flag status rule
 * and a confirmation or left-message date rule. Each row instead carries the appointment length in
 * minutes and a procedures column built as a one-element JSON array from the joined appointment
 * type. Success writes the same "appointments" key that the regular pull uses.
 */
using System;
using Quartz;
using DrameTia.Jobs;
using DrameTia.Settings;

namespace DrameTia.Database.Dolphin
{
	class HistoricalData
	{
		public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
		{
			Office office = Office.GetOffice(CurrentClinic);
			// Taken before the stop check and the query, so the stamp marks the start of the run.
			var lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			string lookback;
			if (Config.stopProcess)
			{
				return true;
			}
			// The initial-sync window reaches 36 months back, against three months in the regular
			// appointment pull.
			lookback = DateTime.Now.AddMonths(-36).ToString("yyyy-MM-dd HH:mm:ss");
			if (!initialSync)
			{
				lookback = Scheduling.LastUpdate;
			}

			if (!string.IsNullOrEmpty(Config.INIConfig["SyncOptions"]["Dolphin45"]) && Config.INIConfig["SyncOptions"]["Dolphin45"].ToLower() == "true")
			{
				// The procedures text is built in SQL. For example, code X1 with description
				// Cleaning gives [{"code":"X1","description":"Cleaning"}]. The doubled braces are
				// C# interpolation escapes, and the doubled quotes are verbatim-string escapes.
				var result = DB.ExecuteQuery(
					$@"SELECT  RIGHT([schid],12) as reference_id,
						RIGHT(patid,12) as patient_reference_id,
						RIGHT([schorthodontist],12) as provider_reference_id,
						convert(varchar, [schdate], 23)+ ' ' + convert(varchar, [schstarttime], 24) as start_at,
                        schMinutes as appointment_length,
                        CASE WHEN schConfirmed=-1 THEN 211 ELSE                     209 END as reference_status,
						'[{{""code"":""' + CAST( AT.[atCode]as varchar) + '"",""description"":""' + CAST( AT.[atDescription] as varchar) + '""}}]' as procedures
						FROM   [DolphinPlatform].[dbo].[qv_appointments] as A
						LEFT JOIN AppointmentTypes AT ON A.atID = AT.atID
                    WHERE  schdate  >= '{lookback}'" + (Config.MultiClinic ? $@" AND locID = '{office.ReferenceId}'" : ""),
                    SyncSettings.GarleVan.PageSize, "appointments", "/api/practicemanagement/historical_appointments", false, true, 0, "", CurrentClinic);
                if (result.ToLower().Contains("error"))
                {
                    return false;
                }
                // Writes the same "appointments" key as Appointments.GetAppointments, so either
                // method updates the same entry.
                if (result == "Success" || result == "No Results")
                {
                    SyncSuccess.Sync("appointments", lastUpdate);
                }
            }
            else {
                // This differs from the branch above only in reference_status: 211, then 210, then
                // 209, chosen by the confirmation and left-message dates against the fixed cutoff.
                var result = DB.ExecuteQuery(
                    $@"SELECT  RIGHT([schid],12) as reference_id,
						RIGHT(patid,12) as patient_reference_id,
						RIGHT([schorthodontist],12) as provider_reference_id,
						convert(varchar, [schdate], 23)+ ' ' + convert(varchar, [schstarttime], 24) as start_at,
                        schMinutes as appointment_length,
						CASE WHEN schDateConfirmed>'2010-01-01 12:00:00' THEN 211 ELSE
						CASE WHEN schDateLeftMessage>'2010-01-01 12:00:00' THEN 210 ELSE 209 END
						END as reference_status,
						'[{{""code"":""' + CAST( AT.[atCode]as varchar) + '"",""description"":""' + CAST( AT.[atDescription] as varchar) + '""}}]' as procedures
						FROM   [DolphinPlatform].[dbo].[qv_appointments] as A
						LEFT JOIN AppointmentTypes AT ON A.atID = AT.atID
                    WHERE  schdate  >= '{lookback}'" + (Config.MultiClinic ? $@" AND locID = '{office.ReferenceId}'" : ""),
                    SyncSettings.GarleVan.PageSize, "appointments", "/api/practicemanagement/historical_appointments", false, true, 0, "", CurrentClinic);
                if (result.ToLower().Contains("error"))
                {
                    return false;
                }
                if (result == "Success" || result == "No Results")
                {
                    SyncSuccess.Sync("appointments", lastUpdate);
                }
            }

                return true;
		}
	}
}
