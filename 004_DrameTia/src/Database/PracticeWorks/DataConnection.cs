/*
 * Runs one SQL query against the practice database over ODBC and turns the outcome into a status
 * string. ExecuteQuery reloads settings and builds a connection string from the first office's
 * host. It opens the connection and hands the query to DatabaseTools.OdbcExecuteQuery, which does
 * the paging and posting. Config.DbAccessError is shared state: it is cleared after a query runs
 * and set on a connection or unexpected failure.
 */
using DrameTia.Settings;
using System;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Threading;
using static PridaNor.Errors;
using DrameTia.Helpers;
using System.Management;
using System.ServiceProcess;

namespace DrameTia.Database.PracticeWorks
{
    public class DataConnection
    {
        public static string ExecuteQuery(string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true, int currentIndex = 0, string specialFlags = "", params object[] values)
        {
            Config.GetConfig();
            // Tabs and line breaks become spaces, so the multi-line query text is sent and logged
            // as one line.
            strQuery = Regex.Replace(strQuery, @"\t|\n|\r", " ");

            string connString;
            // A ServerName entry is added only for a remote host; an empty or "localhost" hostname
            // leaves it out.
            if (!string.IsNullOrEmpty(Config.Offices[0].DbHostname) && Config.Offices[0].DbHostname != "localhost")
            {
                connString = "ServerName=" + Config.Offices[0].DbHostname + ";";
            }
            else connString = "";
            connString = connString + "DBQ=PWDATA;" +
                       "Driver=Pervasive ODBC Client Interface;";


            Thread.Sleep(Config.ShortWait);
            try
            {
                using (OdbcConnection odbcConn = new OdbcConnection(connString))
                {
                    try
                    {
                        odbcConn.Open();
                    }
                    catch (Exception ex)
                    {
                        Program.WriteLine(DateTime.Now + " [Error] Error connecting to database: " + ex.Message, true);
                        // After a failed open the thread waits 1800000 ms, which is 30 minutes,
                        // before flagging the error and returning "Error".
                        Thread.Sleep(1800000);
                        Config.DbAccessError = true;
                        return "Error";
                    }

                    String resultset = "";

                    Program.WriteLine(DateTime.Now + " [info] Running Query for: " + tableName + ". Query is: " + strQuery, false, consoleLogLevel.Medium);
                    resultset = DatabaseTools.OdbcExecuteQuery(odbcConn, strQuery, pageSize, tableName, postUrl, returnResults, postResults, currentIndex, specialFlags, values: values);

                    Config.DbAccessError = false;
                    odbcConn.Close();

                    // The status strings from OdbcExecuteQuery pass through unchanged even when
                    // returnResults is true, so callers must compare against "TryAgain", "Error"
                    // and "No Results" before treating the text as data.
                    if (resultset == "TryAgain")
                    {
                        return "TryAgain";
                    }

                    if (resultset == "Error")
                    {
                        return "Error";
                    }

                    if (resultset == "No Results")
                    {
                        return "No Results";
                    }

                    // With returnResults false the rows are not handed back, only "Success".
                    if (returnResults == true)
                    {
                        return resultset;
                    }
                    else
                    {
                        return "Success";
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions outside the open, including those from the query run, are flagged as
                // a database access error and reported through GeneralException with the first
                // office's bearer token.
                Config.DbAccessError = true;
                GeneralException(ex, "PracticeWorks ODBC - Error posting error to server:" + ex.Message, postUrl, "", Office.GetOffice(1).BearerToken);
                return "Error";
            }
        }
    }
}
