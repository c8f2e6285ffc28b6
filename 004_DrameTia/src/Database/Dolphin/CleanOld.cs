using System;
using DrameTia.Settings;

namespace DrameTia.Database.Dolphin
{
    /// <summary>
    /// Sends lists of ids the platform should keep for appointments, recalls and patients, each
    /// with its own success mark.
    /// </summary>
    class CleanOld
    {
        /// <summary>
        /// Each step runs even if an earlier one fails, and the method always returns true.
        /// </summary>
        public static bool CleanIt(bool initialSync = false, int CurrentClinic = 1)
        {
            Office office = Office.GetOffice(CurrentClinic);
            if (Config.stopProcess)
            {
                return true;
            }


            var lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


            // The page size of five million is meant to send the whole id list as one page.
            var result = DB.ExecuteQuery(
                $@"SELECT          RIGHT([schid],12) as reference_id
                    FROM   [DolphinPlatform].[dbo].[qv_appointments]
                    WHERE schdate  >= '{DateTime.Now.AddMonths(-3).ToString("yyyy-MM-dd HH:mm:ss")}'" + (Config.MultiClinic ? $@" AND locID = '{office.ReferenceId}'" : ""),
                            5000000, "CleanAppointmentSync", "/api/practicemanagement/sync/appointments", false, true, 0,"", CurrentClinic);

            if (result == "Success")
            {
                Jobs.SyncSuccess.Sync("clear_appointments", lastUpdate);
            }



            // Each step takes a fresh timestamp so its mark reflects its own start.
            lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


		    result = DB.ExecuteQuery(
			    $@"SELECT RIGHT(patid, 12)                          AS reference_id
                    FROM   [DolphinPlatform].[dbo].[patients]
                            WHERE patDateUpdated >= '{DateTime.Now.AddMonths(-36).ToString("yyyy-MM-dd HH:mm:ss")}' AND  patRecallDate >=DATEADD(year,-3,GETDATE())" + (Config.MultiClinic ? $@" AND locID = '{office.ReferenceId}'" : ""),
				            500000, "clear_recalls", "/api/practicemanagement/sync/recalls", false, true, 0, "", CurrentClinic);
		    if (result == "Success")
		    {
			    Jobs.SyncSuccess.Sync("CleanRecall", lastUpdate);
		    }

		    // The patient list is sent only once the shared sync counter reaches five.
		    if (Config.SyncCounter >= 5)
		    {
                lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                result = DB.ExecuteQuery(
			        $@"SELECT RIGHT(P.patid, 12) AS reference_id
                    FROM   [DolphinPlatform].[dbo].[patients] AS P WHERE P.patid IN(SELECT  DISTINCT[patid]   FROM[DolphinPlatform].[dbo].[qv_appointments]
                        WHERE  P.patid IS NOT NULL
                        AND schdate >= '{DateTime.Now.AddMonths(-36).ToString("yyyy-MM-dd HH:mm:ss")}'" + (Config.MultiClinic ? $@" AND locID = '{office.ReferenceId}'" : "") + ")",
				                5000000, "CleanAppointmentSync", "/api/practicemanagement/sync/patients", false, true, 0, "", CurrentClinic);

                if (result == "Success")
                {
                    Jobs.SyncSuccess.Sync("clear_patients", lastUpdate);
                }
            }
            return true;
        }
    }
}
