/*
 * Sends planned procedures attached to appointments to the appointments/procedures endpoint
 * through DataConnection.ExecuteQuery. GetProcedures covers everything from
 * SyncSettings.GarleVan.MinimumRecordDate. UpdateProcedures narrows the start-time window, and the
 * static EaglesoftCounter decides which extra filter it adds. Both report an error result to the
 * officeinfo endpoint using the first office's id and token, then return false. Otherwise both
 * record "procedures" with the run's start time.
 */
using System;
using Quartz;
using DrameTia.Jobs;
using PridaNor.Http;

namespace DrameTia.Database.Eaglesoft
{
	class Procedures
	{

	    /// <summary>
	    /// These statics are read anew on each use, so both date strings roll forward with the
	    /// calendar.
	    /// </summary>
	    public static DateTime today => DateTime.Now;
        /// <summary>
        /// Ten days after today as a yyyy-MM-dd string, used as the upper bound of the
        /// UpdateProcedures window.
        /// </summary>
        public static string twoWeeksForward => today.AddDays(10).ToString("yyyy-MM-dd");
        /// <summary>
        /// Two days back from today, e.g. "2024-02-28" when today was 2024-03-01.
        /// </summary>
        public static string twoDaysBack => today.AddDays(-2).ToString("yyyy-MM-dd");
        /// <summary>
        /// UpdateProcedures compares this with 15 to pick its filter; nothing in this class changes
        /// it.
        /// </summary>
        public static int EaglesoftCounter = 0;

		public static bool GetProcedures(bool initialSync = false, int CurrentClinic = 1)
		{
			if (Config.stopProcess)
			{
				return true;
			}


			var lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");


			var result = DataConnection.ExecuteQuery
			(
				$@"SELECT reference_id,
                        appointment_reference_id,
                        procedure_fee,
                        code,
                        procs.description,
                        abbrdesc as abbreviated_description
                    FROM   appointment as a
                    LEFT JOIN (SELECT convert(varchar(12), appt_id)   + '.' + convert(varchar(12), line_number) as reference_id,
                                appt_id as appointment_reference_id,
                                ps.fee as procedure_fee,
                                s.ada_code as code,
                                s.description as description,
                                LEFT(s.description, 12) as abbrdesc from planned_services as ps
                                LEFT JOIN services as s on ps.service_code = s.service_code
                                WHERE appt_id >0
                                ORDER BY appt_id
                                    ) as procs
                                on appointment_reference_id = a.appointment_id
                    WHERE a.patient_id >0

                    AND appointment_reference_id >0
                    AND a.classification !=32
                    AND a.classification !=64
                    AND a.classification !=4
                    AND a.location_id IS NOT NULL
                        AND  CAST(a.start_time AS TIMESTAMP) >=
                        cast('{SyncSettings.GarleVan.MinimumRecordDate}' AS TIMESTAMP)
				                        ORDER BY CAST(a.appointment_id AS INT)",
				SyncSettings.GarleVan.PageSize, "Procedures", "/api/practicemanagement/appointments/procedures");


			// A result containing "error" in any letter case is reported and ends the method
			// without stamping.
			if (result.ToLower().Contains("error"))
			{
                // The failure text is escaped into the JSON body.
                PridaNor.Http.Post.PostMessage(SyncSettings.GarleVan.AssignedSyncServer + "/api/connector/officeinfo",
                    "{\"data\": [{\"Message\":" + Newtonsoft.Json.JsonConvert.ToString("GetProcedures Error: " + result) + ",\"Office RD ID\": \"" + Config.Offices[0].RdOfficeId + "\"}]}", 
                    Config.Offices[0].BearerToken, "PridaNor.log");
                
                    return false;
			}
            
			DrameTia.Jobs.SyncSuccess.Sync("procedures", lastUpdate);
            return true;
		}

        /// <summary>
        /// Same columns as GetProcedures, but without the classification 4 and missing-location
        /// exclusions. The window comes from Scheduling.LastUpdate and EaglesoftCounter instead of
        /// MinimumRecordDate.
        /// </summary>
        public static bool UpdateProcedures(bool initialSync = false, int CurrentClinic = 1)
        {
            if (Config.stopProcess)
            {
                return true;
            }

            var lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            string filterString = "";
            // Below 15, the filter is start_time between Scheduling.LastUpdate and ten days ahead.
            // From 15 on, it is start_time on or after the date two days before today.
            if (EaglesoftCounter < 15)
            {
                filterString = "AND  CAST(a.start_time AS TIMESTAMP) BETWEEN cast('" + Scheduling.LastUpdate + "' AS TIMESTAMP) AND  cast('" + twoWeeksForward + "' AS TIMESTAMP)";
            }
            else
            {
                filterString = "AND CAST(a.start_time AS TIMESTAMP) >= cast('" + twoDaysBack + "' AS TIMESTAMP)";
            }

            // The query text already holds the LastUpdate-to-ten-days range, and filterString is
            // appended after it, so both conditions are joined by AND.
            string queryString = $@"SELECT reference_id,
                        appointment_reference_id,
                        procedure_fee,
                        code,
                        procs.description,
                        abbrdesc as abbreviated_description
                    FROM   appointment as a
                    LEFT JOIN (SELECT convert(varchar(12), appt_id)   + '.' + convert(varchar(12), line_number) as reference_id,
                                appt_id as appointment_reference_id,
                                ps.fee as procedure_fee,
                                s.ada_code as code,
                                s.description as description,
                                LEFT(s.description, 12) as abbrdesc from planned_services as ps
                                LEFT JOIN services as s on ps.service_code = s.service_code
                                WHERE appt_id >0
                                ORDER BY appt_id
                                    ) as procs
                                on appointment_reference_id = a.appointment_id
                    WHERE a.patient_id >0

                    AND appointment_reference_id >0
                    AND a.classification !=32
                    AND a.classification !=64
                    AND  CAST(a.start_time AS TIMESTAMP) BETWEEN cast('" + Scheduling.LastUpdate + "' AS TIMESTAMP) AND  cast('" + twoWeeksForward + "' AS TIMESTAMP)\r\n                    " +
                    
                    filterString +
                    "\r\n                    ORDER BY CAST(a.appointment_id AS INT)";

            var result = DataConnection.ExecuteQuery(
                queryString,
                SyncSettings.GarleVan.PageSize, "Procedures", "/api/practicemanagement/appointments/procedures");

            // Reported the same way as in GetProcedures, but with the message prefixed
            // "UpdateProcedures Error".
            if (result.ToLower().Contains("error"))
            {
                PridaNor.Http.Post.PostMessage(SyncSettings.GarleVan.AssignedSyncServer + "/api/connector/officeinfo",
                    "{\"data\": [{\"Message\":" + Newtonsoft.Json.JsonConvert.ToString("UpdateProcedures Error: " + result) + ",\"Office RD ID\": \"" + Config.Offices[0].RdOfficeId + "\"}]}", 
                    Config.Offices[0].BearerToken, "PridaNor.log");
                return false;
            }

            DrameTia.Jobs.SyncSuccess.Sync("procedures", lastUpdate);
            return true;


        }
    }
}
