using DrameTia.Settings;
using PridaNor;
using System;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using System.Threading;

namespace DrameTia.Database.Pelnero
{
    /// <summary>
    /// The Pelnero (c-treeACE) practice database, reached over ODBC through the DSN "c-treeACE ODBC
    /// Driver" with the office's database settings.
    /// </summary>
    public static class PelneroDB
    {
        /// <summary>
        /// Runs the query and posts its rows, or returns them when returnResults is set. Returns
        /// "Error", "TryAgain", "No Results", "Success" or the rows, as DatabaseTools reports them.
        /// </summary>
        public static string ExecuteAndPostQuery(string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true, int currentIndex = 0, string specialFlags = "", int CurrentClinic = 1, params object[] values)
        {
            Office office = Office.GetOffice(CurrentClinic);
            strQuery = Regex.Replace(strQuery, @"\t|\n|\r", " ");
            string connString = "DSN=c-treeACE ODBC Driver;UID=" + office.DbUserName + ";Database=" + office.DbName
                + (string.IsNullOrEmpty(office.DbHostname) ? "" : ";host=" + office.DbHostname)
                + (office.DbPort.Length > 1 ? ";port=" + office.DbPort : "")
                + (string.IsNullOrEmpty(office.DbPassword) ? "" : ";PWD=" + StringCipher.AttemptDecrypt(office.DbPassword, "Pelnero"));
            Thread.Sleep(Config.ShortWait);
            try
            {
                using (var conn = new OdbcConnection(connString))
                {
                    conn.Open();
                    string result = DatabaseTools.OdbcExecuteQuery(conn, strQuery, pageSize, tableName, postUrl, returnResults, postResults, currentIndex, specialFlags, CurrentClinic, values);
                    Config.DbAccessError = false;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Config.DbAccessError = true;
                ErrorLogging.ScheduledTaskError("Pelnero " + tableName + ": " + ex.Message);
                return "Error";
            }
        }
    }
}
