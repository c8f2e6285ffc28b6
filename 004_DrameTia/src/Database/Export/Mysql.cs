using System;
using System.Data;
using MySql.Data.MySqlClient;
using System.Text.RegularExpressions;
using DrameTia.Database;
using PridaNor;
using System.Threading;

namespace DrameTia.Database.Export
{
    class Mysql
    {
        /// <summary>
        /// Lists every table in the opendental schema, then reads and saves each one in turn,
        /// tagged with the office ID.
        /// </summary>
        public static void ExportDB()
        {
            DataTable matchingTables = ExecuteQuery("SELECT\r\n                                                      TABLE_NAME as table_name\r\n                                                      FROM INFORMATION_SCHEMA.TABLES\r\n                                                      WHERE table_schema = 'opendental'", "SELECT QUERY", false);
            if (matchingTables == null)
            {
                return;
            }
        
            int tableCount = 1;
            // Convert.ToInt32 gives 0 for a null value and throws if the value is not numeric.
            int OfficeID = Convert.ToInt32(PridaNor.Helpers.RegistryUtils.GetValue("API", "OfficeID", "PridaNor.log")); // Used to export which practice this DB came from


            // Run export for each table
            foreach (DataRow tableRow in matchingTables.Rows)
            {
                string tableName = tableRow["table_name"].ToString().TrimEnd();
                Program.WriteLine("Scanning: '" + tableName + "'. Table " + tableCount + " of " + matchingTables.Rows.Count, true);
                // Backticks inside the name are doubled so it stays a single quoted identifier. A
                // null result here only skips that table, and the loop moves on.
                DataTable tableQueryResult = ExecuteQuery("SELECT * FROM `" + tableName.Replace("`", "``") + "`", tableName, true, false, OfficeID);
                tableCount++;
            } // End table loop

        } // End sub


        /// <summary>
        /// Execute a SQL command or query
        /// </summary>
        /// <param name="strQuery">SQL statement to execute</param>
        /// <param name="tableName">Name of the table the results belong to.</param>
        /// <param name="saveResults">Whether the results are saved.</param>
        /// <param name="nonQuery">Change to true if you do not need the results (ie: the sql statement is an insert, update, or delete)</param>
        /// <param name="OfficeID">Office's ID.</param>
        /// <returns>The query results, or null on failure.</returns>
        public static DataTable ExecuteQuery(string strQuery, string tableName, bool saveResults = false, bool nonQuery = false, int OfficeID = 0)
        {

            // The configuration is re-read on every call, so edits take effect on the next query
            // without a restart.
            Config.GetConfig(false);

            // Replace tabs/newlines before sending query
            strQuery = Regex.Replace(strQuery, @"\t|\n|\r", " ");

            // Build connection
            string DBAddress = Config.INIConfig["Clinic-1"]["DbHostname"];
            string DBName = Config.INIConfig["Clinic-1"]["DbName"];
            string DBcon = Config.INIConfig["Clinic-1"]["DbUserName"];
            string database_port = "";
            // A value of one character or less, including empty, falls back to the MySQL default
            // 3306.
            if (Config.INIConfig["Clinic-1"]["DbPort"].Length > 1)
            {
                database_port = Config.INIConfig["Clinic-1"]["DbPort"];
            }
            else
            {
                database_port = "3306";
            }
            string strConnection = @"server=" + DBAddress + ";Uid=" + DBcon + ";database=" + DBName + ";Port=" + database_port + ";SslMode=Preferred;";

            if (!String.IsNullOrEmpty(Config.INIConfig["Clinic-1"]["DbPassword"])) {
                strConnection = strConnection + "Pwd=" + StringCipher.Decrypt(Config.INIConfig["Clinic-1"]["DbPassword"], "<CIPHER-KEY>") + ";"; // decrypt password to get plaintext
            }

            // This pause runs before every query, so a schema with N tables waits N+1 times before
            // finishing.
            Thread.Sleep(Config.ShortWait);

            // Run SQL query
            try
            {
                using (MySqlConnection mySqlConnection = new MySqlConnection(strConnection))
                {
                    try
                    {
                        mySqlConnection.Open();
                    }
                    catch (Exception e)
                    {
                        if (PridaNor.Helpers.General.PingHost(DBAddress))
                        {
                            Program.WriteLine(DateTime.Now.ToString() + " [Error] Error connecting to database. Server is pingable: " + e.Message, true);
                            // The host answers ping, so the server is up but refusing the
                            // connection. Only the shorter configured wait is used.
                            Thread.Sleep(Config.LongWait);
                        }
                        else
                        {
                            Program.WriteLine(DateTime.Now.ToString() + " [Error] Error connecting to database, unable to ping", true);
                            // This blocks the calling thread for 30 minutes. The caller then gets
                            // null, so during an export each unreachable table costs a full wait.
                            Thread.Sleep(30 * 60 * 1000); // Sleep for 30 minutes as the server is down
                        }
                        // Callers treat null as failure. ExportDB stops entirely if the table list
                        // cannot be read.
                        return null;
                    } // end connection try/catch

                    // Server optimizations, it was causing timeouts on large tables
                    MySqlCommand mysql_cmd_optimize = new MySqlCommand("set net_write_timeout=400; set net_read_timeout=400", mySqlConnection);
                    mysql_cmd_optimize.ExecuteNonQuery();

                    DataTable queryResult = MySqlExecuteQuery(mySqlConnection, strQuery, tableName, saveResults, OfficeID);
                    mySqlConnection.Close();
                    return queryResult;
                } // End MySQL connection
            }
            catch (MySqlException ex)
            {
                Program.WriteLine("mySqlConnection  Error: " + ex.Message, false);
                return null;
            }
            catch (Exception ex)
            {
                Program.WriteLine("mySqlConnection related Error: " + ex.Message, false);
                return null;
            }
        } // End function


        /// <summary>
        /// Executes a query on an open Connection.
        /// </summary>
        /// <returns>The Data.DataTable</returns>
        public static DataTable MySqlExecuteQuery(MySqlConnection conn, string strQuery, string tableName, bool saveResults = false, int OfficeID = 0)
        {
            try
            {
                using (MySqlCommand mysql_cmd = new MySqlCommand(strQuery, conn))
                {
                    return DatabaseTools.GenericReader(mysql_cmd, tableName, saveResults);
                }
            }
            catch (Exception ex)
            {
                conn.Close();
                Program.WriteLine(ex.Message, false);
            }
            // This is reached only after an exception, because the try returns on success. Closing
            // an already closed connection does no harm.
            conn.Close();
            return null;
        } // End function


    } // end class
} // end namespace
