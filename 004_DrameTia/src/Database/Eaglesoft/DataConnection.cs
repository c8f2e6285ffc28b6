/*
 * Opens a SQL Anywhere connection for a single query, passes it to
 * DatabaseTools.SybaseExecuteQueryNew, and maps the outcome to a string. That string is the data
 * itself when returnResults is set, and otherwise a status such as Success, Error, No Results,
 * Table not found, ForceRequired or a waiting message. Credentials come either from the user and
 * password arguments, where a non-empty password turns on recovery mode, or from the Clinic-1
 * section of the INI config, whose stored password is decrypted first. Without recovery mode the
 * call blocks until the first office has both a user name and a password. The built connection
 * string is kept in the static ConnectionString, which every caller shares and each call that
 * reaches that point replaces.
 */
using PridaNor;

using Sap.Data.SQLAnywhere;

using DrameTia.Settings;

using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Threading;

namespace DrameTia.Database.Eaglesoft
{
    public class DataConnection
    {
        /// <summary>
        /// Defines Sybase ConnectionString
        /// </summary>
        static public string ConnectionString;

        /// <summary>
        /// Method to Find a Sybase Connection, query the database, and return the string.
        /// </summary>
        /// <param name="strQuery">The Query String to run</param>
        /// <param name="tableName">The Name of the Table to return the data in</param>
        /// <returns>String of Sybase data or a status message</returns>
        public static string ExecuteQuery(string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true,bool nonQuery =false, string user = null, string password = null, params object[] values)
        {
            Program.WriteLine($"Eaglesoft.DataConnectionNew.ExecuteQuery initializing for: {tableName}" ,false,10);
            // The config is reloaded on every query, before the credential checks below read it.
            Config.GetConfig();
            Program.WriteLine($"Eaglesoft.DataConnectionNew.ExecuteQuery Config Retrieved. Query Text: {strQuery}",false,11);

            bool recoveryMode = false;
            // A non-empty password argument on its own turns on recovery mode. Recovery mode skips
            // the credential wait, the emptypassword check and the waiting reply for a rejected
            // login.
            if (!string.IsNullOrEmpty(password))
            {
                recoveryMode = true;
                Program.WriteLine($"Eaglesoft.DataConnectionNew.ExecuteQuery in recovery Mode for user: {user}", false, 15);
            }

            // Wait until the database credentials are available
            while (!recoveryMode && (string.IsNullOrEmpty(Config.Offices[0].DbUserName) || string.IsNullOrEmpty(Config.Offices[0].DbPassword)))
            {
                // The loop sleeps ShortWait between checks and has no time limit, so it never ends
                // while either value stays empty.
                Program.WriteLine($"Eaglesoft.DataConnection.ExecuteQuery waiting for username: {string.IsNullOrEmpty(Config.Offices[0].DbUserName).ToString()}", false, 10);
                Program.WriteLine($"Eaglesoft.DataConnection.ExecuteQuery waiting for password: {string.IsNullOrEmpty(Config.Offices[0].DbPassword).ToString()}", false, 10);
                Thread.Sleep(Config.ShortWait);
            }

            // If the INI password holds the literal emptypassword, the call returns the waiting
            // message without trying to connect.
            if (!recoveryMode && Config.INIConfig["Clinic-1"]["DbPassword"] == "emptypassword")
            {
                return "Waiting for service to get new password";
            }

            //Removing line breaks
            strQuery = Regex.Replace(strQuery, @"\t|\n|\r", " ");

            // Get username and password from Config
            string configUser = Config.INIConfig["Clinic-1"]["DbUserName"] ?? "";
            string configPassword = Config.INIConfig["Clinic-1"]["DbPassword"] ?? "";

            bool hasUserParamCreds = !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password);
            // Service credentials need a user name of at least 2 characters and a stored password
            // of at least 11. For example, a 10-character stored value fails this check.
            bool hasServiceCreds = configUser.Length > 1 && configPassword.Length > 10;

            // Get database name from config
            string dbName = Config.INIConfig["Clinic-1"]["DbName"];
            if (string.IsNullOrEmpty(dbName))
            {
                // With no DbName in the INI, the database name falls back to DENTSERV.
                dbName = "DENTSERV";
            }

            // Build connection string using service account credentials
            if (hasUserParamCreds || hasServiceCreds)
            {
                // Only a null password argument causes the INI value to be decrypted. If
                // decryption gives an empty result, the call stops with No Password Configured.
                if (password == null)
                {
                    // Decrypt the encrypted password from Config.INIConfig
                    password = StringCipher.Decrypt(configPassword, "");
                    
                    if (string.IsNullOrEmpty(password)) 
                    {
                         return "No Password Configured";
                    }
                }
                // A null user falls back to the INI user name, and to the default account if that
                // is empty too.
                if (user == null)
                {
                    user = configUser;
                    if (string.IsNullOrEmpty(user))
                    {
                        user = "PES"; // Default user
                    }
                }
                
                ConnectionString = $"UserID={user};Password={password};DBN={dbName};DSN=DENTAL";
            }
            else
            {
                // No credentials available
                return "Error";
            }

            // The logged copy masks the password, while ConnectionString itself holds it in plain
            // text.
            Program.WriteLine($"ES ConnectionString= UserID={user};Password=***;DBN={dbName};DSN=DENTAL", false, 15);

            try
            {
                using (var conn = new SAConnection(ConnectionString))
                {
                    Program.WriteLine("ES Connection Start", false,11);
                    try
                    {
                        Thread.Sleep(Config.ShortWait);
                        // Polls until the connection is Open. Busy or broken states only sleep,
                        // and Closed triggers Open; there is no attempt limit.
                        while (conn.State != System.Data.ConnectionState.Open)
                        {
                            try
                            {
                                if (conn.State == System.Data.ConnectionState.Connecting
                                || conn.State == System.Data.ConnectionState.Executing
                                || conn.State == System.Data.ConnectionState.Fetching
                                || conn.State == System.Data.ConnectionState.Broken)
                                {
                                    Thread.Sleep(Config.ShortWait);
                                }
                                else if (conn.State == System.Data.ConnectionState.Closed)
                                {
                                    conn.Open();
                                    Program.WriteLine("ES Connection Open", false, 11);
                                }
                               
                            }
                            catch (System.Data.Odbc.OdbcException ex)
                            {
                                // The ODBC error is reported and rethrown to the catch below,
                                // which returns Error.
                                PridaNor.Errors.DatabaseException(ex, postUrl, "DbQueryNew Opening Eaglesoft Connection ODBC",Office.GetOffice().BearerToken, "DrameTia.log", "2.9.1.20");
                                throw;                                
                            }
                            Thread.Sleep(Config.ShortWait);
                        }                       
                        var returnString = "ConnectionClosed";
                        // Retries while the helper reports ConnectionClosed, sleeping MiniWait
                        // before each attempt. The connection is closed after every attempt.
                        while (returnString == "ConnectionClosed")
                        {
                            Thread.Sleep(Config.MiniWait);
                            returnString = DatabaseTools.SybaseExecuteQueryNew(conn, strQuery, pageSize, tableName, postUrl, returnResults, postResults,0,"", values);

                            conn.Close();

                        }
                        // These three statuses are passed through unchanged, whatever
                        // returnResults says.
                        if(returnString == "Error")
                        {
                            return "Error";
                        }
                        if (returnString == "No Results")
                        {
                            return "No Results";
                        }
                        if (returnString == "Table not found")
                        {
                            return "Table not found";
                        }
                        if (returnResults)
                        {                        
                            return returnString;                        
                        }
                        else
                        {
                            return "Success";
                        }

                    }
                    catch (Exception ex)
                    {

                        // The message must match exactly. The 900000 ms sleep blocks this thread
                        // for 15 minutes before Error is returned.
                        if ((ex.Message == "Database server not found")  == true)
                        {
                            Program.WriteLine("Database server not found. Sleeping for 15 minutes. For best performance, connector should be installed on server and database server should stay active.", true, 1);
                            Thread.Sleep(900000);
                            return "Error";
                        }
                        else if (!recoveryMode && ex.Message.ToLower().Contains("Invalid user ID or password".ToLower()))
                        {
                            // A rejected login outside recovery mode returns the same waiting
                            // message as the emptypassword case instead of Error.
                            return "Waiting for service to get new password";
                        }
                        Program.WriteLine($"Exception Message was: {ex.Message}", true, 1);
                        PridaNor.Errors.GeneralException(ex, "DbQueryNew SybaseMain", "SybaseConnection","", Office.GetOffice().BearerToken, "DrameTia.log", "2.9.1.20");
                        conn.Close();
                        return "Error";
                    }
                }
            }
            catch (SAException ex)
            {
                // This handler receives only SAExceptions raised outside the inner try, such as
                // from constructing the SAConnection, because the inner catch takes every
                // exception thrown there.
                if ((ex.Message == "Database server not found") == true)
                {
                    Program.WriteLine("Initializing Connection Error: Database server not found. Sleeping for 15 minutes. For best performance, connector should be installed on server and database server should stay active.", true, 1);
                    Thread.Sleep(900000);
                    return "Error";
                }
                else if (ex.Message.ToLower().Contains("Application was blocked from access to the Eaglesoft database".ToLower()))
                {
                    Program.WriteLine("Application was blocked from access to the Eaglesoft database - DbQueryNew SAException",true,1);
                    // CreateConnection is called, then the thread sleeps 300000 ms (5 minutes)
                    // before ForceRequired is returned.
                    PridaNor.Database.EagelsoftTools.CreateConnection();
                    Thread.Sleep(300000);
                    return "ForceRequired";
                }
                // Any other SAException is reported and returns Error.
                PridaNor.Errors.GeneralException(ex, "DbQueryNew SybaseSelect", "Query", "", Office.GetOffice().BearerToken, "DrameTia.log", "2.9.1.20");
                return "Error";                
            }            
        }
    }
}
