/*
 * Pulls recall rows from the practice database, keeps those for patients in the office's patient
 * list, and posts them to the recalls endpoint, recording the sync time on success. The SQL runs
 * through DataConnection.ExecuteQuery with results returned and posting off.
 * DatabaseTools.ToDataTable turns the returned text into a table, and DatabaseTools.GenericReader
 * sends the filtered rows. Incremental runs read Scheduling.LastUpdate, and filtering relies on
 * the office's PatientIdList being filled beforehand.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using DrameTia.Jobs;
using DrameTia.Settings;


namespace DrameTia.Database.OpenDental
{
    class Recall
    {
        /// <summary>
        /// Retrieves and queues Recalls
        /// </summary>
        /// <returns></returns>
        public static bool GetRecall(bool initialSync = false, int CurrentClinic = 1)
        {
            Settings.Office off = Settings.Office.GetOffice(CurrentClinic);
            // Taken before the query, so the recorded sync time is the start of this run.
            var tz = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Cancel the processing if the program was stopped
            if (Config.stopProcess)
            {
                return true;
            }

            // An initial sync reaches back to the configured historical minimum; later runs only
            // fetch recalls stamped since Scheduling.LastUpdate.
            var dateLimit = SyncSettings.GarleVan.HistoricalMinimumRecordDate;

            if (!initialSync)
            {
                dateLimit = Scheduling.LastUpdate;
            }

            // For versions strictly between 5.0.0 and 12.0.0, the recall table gets DateScheduled,
            // PayPlanNum and Priority columns, and the query below selects DateScheduled. The
            // NonQuery result is not checked.
            if (Config.PMSVersionLong < Version.Parse("12.0.0") && Config.PMSVersionLong > Version.Parse("5.0.0"))
            {
                DataConnection.ExecuteQuery("ALTER TABLE recall ADD COLUMN DateScheduled       VARCHAR (22), ADD COLUMN PayPlanNum VARCHAR (1), ADD COLUMN Priority            VARCHAR (1)", 1, "NonQuery", null, false, false);
            }

            //Recall Query
            var postData = @"SELECT DISTINCT
                        a.recallnum                                        AS reference_id,
                        a.patnum                                            AS patient_reference_id,
                            Date_format(a.datedue, '%Y-%m-%d %T')           AS due_at,
                        Date_format(a.dateprevious, '%Y-%m-%d %T')          AS previous_at,
                        CONCAT(CONV(SUBSTRING(LPAD(CONV(a.recallinterval,10,2),31,0),8,8),2,10), ' MONTH')                                     AS recall_interval,
                            a.recallstatus                                  AS reference_status,
                            Date_format(a.datescheduled, '%Y-%m-%d %T')     AS scheduled_at,
                            b.description                                   AS type
                            FROM   recall AS a
                            left join recalltype AS b
                                ON a.recalltypenum = b.recalltypenum
                            left join patient AS p
                                ON a.PatNum = p.PatNum
                        WHERE  isdisabled = 0
                        AND DATE_FORMAT( a.datedue, '%Y-%m-%d %T') !=""0001-01-01""
                        AND a.DateTStamp >= DATE_FORMAT('" + MySqlHelper.EscapeString(dateLimit ?? "") + @"','%Y-%m-%d %T')
                    " + (Config.MultiClinic ? @" AND p.ClinicNum = " + off.ReferenceId : "");
            if (!initialSync)
            {
                postData += " AND a.DateTStamp >= DATE_FORMAT('" + MySqlHelper.EscapeString(Scheduling.LastUpdate ?? "") + "','%Y-%m-%d %T')";
            }

            var response = DataConnection.ExecuteQuery(postData, 100000, "recallsPrepInitial" + CurrentClinic.ToString(), "/api/practicemanagement/recalls Prep Recalls", true, false);
            // Either status counts as a completed sync with nothing to filter or post.
            if (response == "Success" || response == "No Results")
            {
                SyncSuccess.Sync("recalls", tz, 0, 0, CurrentClinic);
                return true;
            }
            var data = DatabaseTools.ToDataTable(response);
            try
            {
                // The join on the office's PatientIdList drops recalls whose patient is not
                // listed. Rows with the due date 0001-01-01 00:00:00 are also removed.
                var dataout = off.PatientIdList.AsEnumerable().Join(data.AsEnumerable(), t1 => (string)t1["reference_id"], t2 => (string)t2["patient_reference_id"], (t1, t2) => new { t1, t2 })
                    .Where(b => (string)b.t2["due_at"] != "0001-01-01 00:00:00")
                    .Select(b => b.t2);
                var dataTable = dataout.Distinct().ToDataTable<DataRow>();
                
                
                // POST Recall
                response = DatabaseTools.GenericReader(null, 500, "/api/practicemanagement/recalls", 0, false, true, "", dataTable, "Recalls" + CurrentClinic.ToString(), off, null, "NA");
                // Any response containing "error", in any letter case, returns false without
                // recording the sync.
                if (response.ToLower().Contains("error"))
                {
                    return false;
                }

                SyncSuccess.Sync("recalls", tz, 0, 0, CurrentClinic);
            }
            catch(Exception e)
            {
                // A failure while filtering or posting is logged, and the method still returns
                // true without recording the sync.
                Program.WriteLine("Error filtering or posting recalls: " + e.Message, false);
            }

            return true;
        }
    }

    
}
