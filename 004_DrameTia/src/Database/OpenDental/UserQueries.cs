/*
 * Uploads repeated query history and saved user queries to two report endpoints. It does this only
 * when Config.ODQueriesRun is still false and the practice software version is above 17.0.0. The
 * history query groups security log entries of PermType 19 by their text, with tabs and newlines
 * flattened, and keeps entries seen more than once. The second query sends the whole userquery
 * table in pages of the configured size.
 */
using System;
using System.IO.Compression;

namespace DrameTia.Database.OpenDental
{
    class UserQueries
    {
        public static bool GetUserQueries(bool initialSync = false, int CurrentClinic = 1)
        {
            if (!Config.ODQueriesRun && Config.PMSVersionLong > new Version("17.0.0"))
            {
                //Gets all previously ran queries from the securitylogs.
                string result = DataConnection.ExecuteQuery(@"SELECT TimesRun, REPLACE(LogText, ""\d\d\d\d\-\d\d\-\d\d"",""REPLACE-WITH-DATE"") as LogText FROM (SELECT COUNT(SecurityLogNum) as TimesRun, REPLACE(REPLACE(LogText, ""\t"",""  ""), ""\n"",""  "") as LogText
                                FROM securitylog WHERE `PermType` = '19' AND LogText !="""" AND LogText !=""User query form accessed.""
                                GROUP BY LogText ORDER BY COUNT(SecurityLogNum) DESC) as r WHERE TimesRun >1 AND LogText NOT LIKE(""Query run by % "")", 5000, "UserQueries" + CurrentClinic.ToString(), "/api/opendental/favorite_reports_s", false, true, 0, null, CurrentClinic);
                //Gets all favorited reports.
                if (DataConnection.ExecuteQuery(@"SELECT * FROM userquery ", SyncSettings.GarleVan.PageSize, "UserQueriesF" + CurrentClinic.ToString(), "/api/opendental/favorite_reports", false, true, 0, null, CurrentClinic).ToLower().Contains("error"))
                {
                    return false;
                }

            }
            // Not reached when the favorites upload fails, so the flag stays false and the next
            // call tries both uploads again.
            Config.ODQueriesRun = true;
            return true;
        }
    }


}
