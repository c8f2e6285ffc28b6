/*
 * Pulls one clinic's appointments from the source SQL Server view and maps each row to trimmed
 * reference ids, start and end timestamps, a status code and a state code. The query goes to
 * DB.ExecuteQuery, which pages the rows and posts them to the appointments endpoint. The window
 * starts three months back on an initial sync and at Scheduling.LastUpdate otherwise. The
 * Dolphin45 option chooses between two status rules: a confirmed flag, or confirmation and
 * left-message dates. A non-error result records this run's start time under "appointments"
 * through SyncSuccess.Sync.
 */
using DrameTia.Jobs;
using DrameTia.Settings;
using System;

namespace DrameTia.Database.Dolphin
{
    class Appointments
    {
        public static bool GetAppointments(bool initialSync = false, int CurrentClinic = 1)
        {
            // The office is looked up before the stop check, but its ReferenceId is read only when
            // Config.MultiClinic adds the locID filter.
            Office office = Office.GetOffice(CurrentClinic);
            // A requested stop returns true without querying, so callers do not count the skipped
            // run as a failure.
            if (Config.stopProcess)
            {
                return true;
            }
            

            // Taken before the query runs; this is the value later passed to SyncSuccess.Sync.
            var lastUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Uses the same format as lastUpdate, so the string can be dropped straight into the
            // SQL comparison against schdate.
            string lookback = DateTime.Now.AddMonths(-3).ToString("yyyy-MM-dd HH:mm:ss");
            if (!initialSync)
            {
                // The text is spliced into the SQL exactly as stored, so it must be a value SQL
                // Server can compare with schdate.
                lookback = Scheduling.LastUpdate;
            }

            // A missing or empty option falls to the else branch, and only a case-insensitive
            // "true" selects this query. The two branches differ only in how reference_status is
            // computed and scheduled_at is formatted.
            if (!string.IsNullOrEmpty(Config.INIConfig["SyncOptions"]["Dolphin45"]) && Config.INIConfig["SyncOptions"]["Dolphin45"].ToLower() == "true")
            {
                // RIGHT(...,12) keeps at most the last 12 characters of each id. Style 23 gives
                // yyyy-mm-dd and style 24 gives hh:mi:ss, so start_at reads like "yyyy-mm-dd
                // hh:mi:ss". reference_status is 211 when schConfirmed is -1 and 209 otherwise.
                var result = DB.ExecuteQuery(
                    $@"SELECT          RIGHT([schid],12) as reference_id,
                    RIGHT(patid,12) as patient_reference_id,
                    RIGHT([schorthodontist],12) as provider_reference_id,
                    convert(varchar, [schdate], 23)+ ' ' + convert(varchar, [schstarttime], 24) as start_at,
                    convert(varchar, [schdate], 23)+ ' ' + convert(varchar, [schendtime], 24) as end_at,
                                    RIGHT([scid],12) as location_reference_id,
                    CASE WHEN schConfirmed=-1 THEN 211 ELSE                     209 END as reference_status,
                    convert(varchar, [schdateentered], 120) as scheduled_at,
                    CASE WHEN [ascode]='N' then 235
                    WHEN [ascode]='D' then 236
										WHEN [ascode]='C' then 237
										WHEN [ascode]='R' then 237
										WHEN [ascode]='X' then 239
										WHEN [ascode]='Y' then 235
                                        ELSE 248
										END as reference_state
                    FROM   [DolphinPlatform].[dbo].[qv_appointments]
                    WHERE  schdate  >= '{lookback}'" + (Config.MultiClinic ? $@" AND locID = '{office.ReferenceId}'" : ""),
                    SyncSettings.GarleVan.PageSize, "appointments", "/api/practicemanagement/appointments", false, true, 0, "", CurrentClinic);
                
                // A result containing "error" in any letter case counts as failure, and no sync
                // time is recorded.
                if (result.ToLower().Contains("error"))
                {
                    return false;
                }
                // With returnResults false, DB.ExecuteQuery returns only "Error", "No Results" or
                // "Success", so every non-error result reaches this record.
                if (result == "Success" || result == "No Results")
                {
                    SyncSuccess.Sync("appointments", lastUpdate);
                }
            }
            else
            {
                // reference_status is 211 if schDateConfirmed is later than the fixed cutoff, else
                // 210 if schDateLeftMessage is, else 209. NULL dates fail the comparison and fall
                // through. FORMAT writes scheduled_at as yyyy-MM-dd HH:mm:ss.
                var result = DB.ExecuteQuery(
                $@"SELECT          RIGHT([schid],12) as reference_id,
                    RIGHT(patid,12) as patient_reference_id,
                    RIGHT([schorthodontist],12) as provider_reference_id,
                    convert(varchar, [schdate], 23)+ ' ' + convert(varchar, [schstarttime], 24) as start_at,
                    convert(varchar, [schdate], 23)+ ' ' + convert(varchar, [schendtime], 24) as end_at,
                                    RIGHT([scid],12) as location_reference_id,
                    CASE WHEN schDateConfirmed>'2010-01-01 12:00:00' THEN 211 ELSE
                    CASE WHEN schDateLeftMessage>'2010-01-01 12:00:00' THEN 210 ELSE 209 END

										END as reference_status,
                    FORMAT([schdateentered], 'yyyy-MM-dd HH:mm:ss')as scheduled_at,
                    CASE WHEN [ascode]='N' then 235
                    WHEN [ascode]='D' then 236
										WHEN [ascode]='C' then 237
										WHEN [ascode]='R' then 237
										WHEN [ascode]='X' then 239
										WHEN [ascode]='Y' then 235
                                        ELSE 248
										END as reference_state
                    FROM   [DolphinPlatform].[dbo].[qv_appointments]
                    WHERE  schdate  >= '{lookback}'" + (Config.MultiClinic? $@" AND locID = '{office.ReferenceId}'" : ""),
                SyncSettings.GarleVan.PageSize, "appointments", "/api/practicemanagement/appointments", false, true, 0, "", CurrentClinic);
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
