/*
 * Sends schedule columns as locations, each with a trimmed id and its name, and records
 * "locations" unless the result contains "error".
 */
using System;
using Quartz;
using DrameTia.Jobs;
using DrameTia.Settings;

namespace DrameTia.Database.Dolphin
{
	class Locations
	{
		public static bool GetLocations(bool initialSync = false, int CurrentClinic = 1)
		{
			Office office = Office.GetOffice(CurrentClinic);
			if (Config.stopProcess)
			{
				return true;
			}


			var lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

			// With MultiClinic on, the WHERE on locID drops schedule columns that have no matching
			// location row, because their locID is NULL.
			var result = DB.ExecuteQuery(
				$@"SELECT RIGHT([scID],12) as reference_id
                    ,[scName] as title
                FROM[DolphinPlatform].[dbo].[ScheduleColumns] as sc
					LEFT JOIN locations as L on l.slid =sc.slid" + (Config.MultiClinic? $@" WHERE locID = '{office.ReferenceId}'": ""),
				SyncSettings.GarleVan.PageSize, "locations", "/api/practicemanagement/locations", false, true, 0, "", CurrentClinic);

			if (result.ToLower().Contains("error"))
			{
				return false;
			}
			// Unlike the appointment methods, "No Results" is also stamped here, since only error
			// results are screened out.
			SyncSuccess.Sync("locations", lastUpdate);
			return true;
		}
	}
}
