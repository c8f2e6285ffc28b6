/*
 * Runs a query against a clinic's MySQL practice database and returns a status string or the
 * query's results; it also converts XML elements into nested dictionaries. ExecuteQuery builds a
 * connection string from the clinic's Office settings and opens the connection. It then either
 * runs a bare statement or hands the connection to DatabaseTools.MySqlExecuteQuery, which receives
 * the paging and posting arguments, and callers tell outcomes apart by the returned text. The
 * shared Config.DbAccessError flag is cleared after a query completes and set when an exception is
 * caught.
 */
using MySql.Data.MySqlClient;
using PridaNor;
using PridaNor.Helpers;
using DrameTia.Jobs;
using DrameTia.Settings;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Dynamic;

namespace DrameTia.Database.OpenDental
{
    public class DataConnection
    {
        public static string ExecuteQuery(string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true, int CurrentIndex = 0, string specialFlags = "", int CurrentClinic = 1, params object[] values)
        {
            var off = Office.GetOffice(CurrentClinic);
            //Strip newlines, tabs and line feeds to make logs more readable
            if(!tableName.Contains("CustomReports"))
            strQuery = Regex.Replace(strQuery, @"\t|\n|\r", " ");
            var host = off.DbHostname;
            var database = off.DbName;
            var user = off.DbUserName;
            string port;
            // A port value of one character or less, such as an empty one, falls back to the MySQL
            // default 3306.
            if (off.DbPort.Length > 1)
            {
                port = off.DbPort;
            }
            else
            {
                port = "3306";
            }


            var conndata = "server=" + host + ";Uid=" + user + ";database=" + database + ";Port=" + port + ";SslMode=none;Allow User Variables=True;";
            // The password is stored encrypted and is added only when present.
            if (!string.IsNullOrEmpty(off.DbPassword))
                conndata += "Pwd=" + StringCipher.Decrypt(off.DbPassword, "PASSWORD_KEY_PLACEHOLDER") + ";";

            // Every call pauses for Config.ShortWait before connecting.
            Thread.Sleep(Config.ShortWait);
            try
            {
                using (var conn = new MySqlConnection(conndata))
                {
                    try
                    {
                        conn.Open();                        
                    }
                    catch (Exception e)
                    {
                        // A failed open is not retried. The method waits, far longer when the host
                        // does not answer a ping, and then returns Error.
                        if (General.PingHost(host))
                        {
                            Program.WriteLine(DateTime.Now + " [Error] Error connecting to database. Server is pingable: " + e.Message, true);
                            Thread.Sleep(Config.LongWait);
                        }
                        else
                        {
                            // If we could know for a fact that the server behind the IP was really down, this would be accurate
                            Program.WriteLine(DateTime.Now + " [Error] Error connecting to database, unable to ping", true);
                            Thread.Sleep(108000000); // Sleep for 30 hours
                        }
                        return "Error";
                    }

                    // Raises read and write timeouts to 400 seconds on this connection before the
                    // real query runs.
                    var cmd = new MySqlCommand("set net_write_timeout=400; set net_read_timeout=400", conn);
                    cmd.ExecuteNonQuery();

                    // NonQuery is a sentinel table name for statements that return no rows. On
                    // failure the text starts with "Error: " followed by the message, so it does
                    // not equal the plain Error returned elsewhere.
                    if (tableName == "NonQuery")
                    {
                        try
                        {
                            cmd = new MySqlCommand(strQuery, conn);
                            cmd.ExecuteNonQuery();
                            return "Success";
                        }
                        catch(Exception ex)
                        {
                            return "Error: " + ex.Message;
                        }
                    }

                    var result = DatabaseTools.MySqlExecuteQuery(conn, strQuery, pageSize, tableName, postUrl, returnResults, postResults, CurrentIndex, specialFlags, off, values);
                    conn.Close();
                    Config.DbAccessError = false;
                    if (result == "Error")
                    {                        
                        return "Error";
                    }
                    // For table names containing TempOD, No Results falls through and is handled
                    // like any other result, giving the result text or Success.
                    if (result == "No Results")
                        if(!tableName.Contains("TempOD"))
                        return "No Results";
                    if (returnResults)
                    {
                        return result;
                    }
                    return "Success";
                }
            }
            catch (MySqlException ex)
            {
                Config.DbAccessError = true;
                ErrorLogging.MySQLException(ex, "MysqlSelect", postUrl, "", null);
                // MySQL errors return the exception message itself, not the word Error.
                return ex.Message;
            }
            catch (Exception e)
            {
                Config.DbAccessError = true;
                Errors.GeneralException(e, "MysqlSelect", postUrl, "", Office.GetOffice(1).BearerToken, "DrameTia.log");
                return "Error";
            }
            finally
            {
                // QueryInProgress is cleared on every exit path, including the early returns
                // inside the using block.
                Config.QueryInProgress = false;
            }
        }

        public static Dictionary<string, object> GetXmlData(XElement xml)
        {
            // Each element becomes a one-entry dictionary keyed by its local name. Its value holds
            // the attributes plus a _value entry: either a lazily evaluated sequence of these
            // dictionaries for child elements, or the element text. For example, <a x="1">hi</a>
            // gives a: {x: 1, _value: hi}. An element written as <a/> gets no _value, and an
            // attribute named _value makes Add throw.
            var attr = xml.Attributes().ToDictionary(d => d.Name.LocalName, d => (object)d.Value);

            if (xml.HasElements)
                attr.Add("_value", xml.Elements().Select(e => GetXmlData(e)));
            else if (!xml.IsEmpty)
                attr.Add("_value", xml.Value);

            var ele = new Dictionary<string, object>();
            ele.Add(xml.Name.LocalName, attr);

            return ele;
        }
    }
}
