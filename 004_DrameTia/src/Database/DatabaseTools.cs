/*
 * Runs a query through one of several database providers, loads the rows into a DataTable and then
 * either returns them as JSON or posts them to a sync server in pages. Each provider-specific
 * ExecuteQuery method sets the shared CurrentQuery and QueryStart, builds a command and hands it
 * to GenericReader. GenericReader reads the rows, computes QueryTime, filters out rows already
 * seen for the same table name using the baselines in DataSetComparisons, and sends the rest
 * through PaginatingSubmission. PaginatingSubmission posts each page on its own thread and waits
 * for all of them. Results travel back as status strings such as "Error", "No Results" or "Boost",
 * or as the JSON itself when results are requested.
 */
using Advantage.Data.Provider;
using iAnywhere.Data.SQLAnywhere;

using MySql.Data.MySqlClient;

using Newtonsoft.Json;

using PridaNor;

using DrameTia.JSONDataOutput;
using DrameTia.Settings;

using Sap.Data.SQLAnywhere;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using static PridaNor.Helpers.RegistryUtils;

namespace DrameTia.Database
{
    public class DatabaseTools
    {
        /// <summary>
        /// Shared by every call and overwritten by each query, so it reflects only the most recent
        /// one. GenericReader sets it from QueryStart and QueryEnd, and it is logged and sent in
        /// page metadata.
        /// </summary>
        public static double QueryTime = 0;
        public static string CurrentQuery = "";

        /// <summary>
        /// Set by each ExecuteQuery method before GenericReader runs. The measured QueryTime
        /// therefore includes command construction as well as reading every row.
        /// </summary>
        public static DateTime QueryStart;
        public static DateTime QueryEnd;

        public static DataTable Appointments = new DataTable();
        public static DataTable HistoricalData = new DataTable();
        public static DataTable PatientAccounting = new DataTable();
        public static DataTable Patients = new DataTable();
        public static DataTable ProcedureCodes = new DataTable();
        public static DataTable Procedures = new DataTable();
        public static DataTable Recalls = new DataTable();

        /// <summary>
        /// Holds the baseline copy that FilterDuplicates adds to DataSetComparisons on the first
        /// call for a table name. Later calls replace it only when a new table name is seen.
        /// </summary>
        public static DataTable LastResultsTable;
        public static DataTable NewestResults;

        /// <summary>
        /// Holds one baseline table per table name, each named after it. FilterDuplicates adds to
        /// it, FilterDataTable swaps a "Temp" table in, and ClearDataComparisons empties it.
        /// </summary>
        public static DataSet DataSetComparisons = new DataSet();

        /// <summary>
        /// Carries per-table timing, counters, the office and the data for one sync pass. Only
        /// Elapsed acts on the values in this class.
        /// </summary>
        public class DataObject
        {
            //Query
            public string TableName { get; set; }
            /// <summary>
            /// These totals are cumulative across Elapsed calls. The counters are not changed in
            /// this class.
            /// </summary>
            public double DatabaseTime = 0;
            public double ProcessingTime = 0;
            public double SendingTime = 0;
            public int DatabaseCounter = 0;
            public int ProcessingCounter = 0;
            public int SendingCounter = 0;

            public Office CurrentOffice;

            public DataTable AllData;
            public DataTable FilteredData;
            public String postUrl;

            public Stopwatch DatabaseStopwatch = new Stopwatch();
            public Stopwatch ProcessingStopwatch = new Stopwatch();
            public Stopwatch SendingStopwatch = new Stopwatch();

            /// <summary>
            /// Adds each stopwatch's current elapsed seconds, rounded to two places, to its running
            /// total. For example, 1.234 s on DatabaseStopwatch adds 1.23 to DatabaseTime. The
            /// stopwatches are not reset here, so calling this twice without resetting them adds
            /// the same time twice.
            /// </summary>
            public void Elapsed()
            {
                DatabaseTime += Math.Round(DatabaseStopwatch.Elapsed.TotalSeconds, 2);
                ProcessingTime += Math.Round(ProcessingStopwatch.Elapsed.TotalSeconds, 2);
                SendingTime += Math.Round(SendingStopwatch.Elapsed.TotalSeconds, 2);
            }
        }

        /// <summary>
        /// Runs a query on a SQL Server connection and maps GenericReader's status strings to its
        /// own return value. "Error", "No Results" and "Boost" are passed back as they are. Any
        /// other result, including "DbAccessError", is returned only when returnResults is true.
        /// Otherwise the connection is closed and "Success" is returned.
        /// </summary>
        public static string SqlExecuteQuery(SqlConnection conn, string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true, int currentIndex = 0, string specialFlags = "", int CurrentClinic = 1)
        {
            // Resolves the clinic number to an Office, used for the bearer token on errors and
            // passed on to GenericReader for posting.
            Office Local_CurrentOffice = Office.GetOffice(CurrentClinic);
            CurrentQuery = strQuery;
            try
            {
                // Must be set before GenericReader runs, because GenericReader computes QueryTime
                // from this value.
                QueryStart = DateTime.Now;


                using (DbCommand SqlDatabaseCommand = new SqlCommand(strQuery, conn))
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        // GenericReader sets CommandTimeout to 300 before it executes the command,
                        // so the query runs with that value.
                        SqlDatabaseCommand.CommandTimeout = 40;
                        string Results = GenericReader(SqlDatabaseCommand, pageSize, postUrl, currentIndex, returnResults, postResults, specialFlags, tableName: tableName, CurrentOffice: Local_CurrentOffice);
                        if (Results == "Error")
                        {
                            return "Error";
                        }
                        if (Results == "No Results")
                        {
                            return "No Results";
                        }
                        if (Results == "Boost")
                        {
                            return "Boost";
                        }
                        // When results are not requested, a successful read falls through to
                        // conn.Close and "Success".
                        if (returnResults)
                        {
                            return Results;
                        }
                    }
                    else
                    {
                        // A closed connection is reported without running the query. The finally
                        // block still clears QueryInProgress.
                        return "ConnectionClosed";
                    }
                }
            }
            catch (Exception ex)
            {
                Errors.GeneralException(ex, "OdbcDatabaseTools", "new OdbcCommand", "", Local_CurrentOffice.BearerToken, "DrameTia.log");
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so the in-progress
                // flag is cleared whatever GenericReader returned.
                Config.QueryInProgress = false;
            }
            // Reached only when the try did not return, that is after an exception or a result
            // that was not returned. Early returns leave the connection open.
            conn.Close();
            return "Success";
        }
        /// <summary>Binds the values of the query's placeholders in order: ?, or @p0, @p1 ... for MySQL.</summary>
        private static DbCommand WithValues(DbCommand command, object[] values)
        {
            for (int i = 0; values != null && i < values.Length; i++)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i];
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>
        /// Same flow as SqlExecuteQuery for an ODBC connection, with two differences: positional
        /// values can be bound through WithValues, and "TryAgain" from GenericReader is passed
        /// back. The caller can use it to retry when FilterDatabaseErrors classifies the ODBC error
        /// as transient.
        /// </summary>
        public static string OdbcExecuteQuery(OdbcConnection conn, string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true, int currentIndex = 0, string specialFlags = "", int CurrentClinic = 1, object[] values = null)
        {
            Office Local_CurrentOffice = Office.GetOffice(CurrentClinic);
            CurrentQuery = strQuery;
            try
            {
                QueryStart = DateTime.Now;

                // With values null, no parameters are added and the query text runs as given.
                using (DbCommand OdbcDatabaseCommand = WithValues(new OdbcCommand(strQuery, conn), values))
                {
                    {
                        Program.WriteLine("ReturnResults for " + postUrl + " set to: " + returnResults + ", PostResults Set to: " + postResults, false, 1);

                        if (conn.State == ConnectionState.Open)
                        {
                            OdbcDatabaseCommand.CommandTimeout = 300;
                            string Results = GenericReader(OdbcDatabaseCommand, pageSize, postUrl, currentIndex, returnResults, postResults, specialFlags, tableName: tableName, CurrentOffice: Local_CurrentOffice);
                            // Only this provider method checks for "TryAgain", because only the
                            // ODBC catch in GenericReader produces it.
                            if (Results == "TryAgain")
                            {
                                return "TryAgain";
                            }
                            if (Results == "Error")
                            {
                                return "Error";
                            }
                            if (Results == "No Results")
                            {
                                return "No Results";
                            }
                            if (Results == "Boost")
                            {
                                return "Boost";
                            }
                            if (returnResults)
                            {
                                return Results;
                            }
                        }
                        else
                        {
                            return "ConnectionClosed";
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                Errors.GeneralException(ex, "OdbcDatabaseTools", "new OdbcCommand", "", Local_CurrentOffice.BearerToken, "DrameTia.log");
            }
            finally
            {
                Config.QueryInProgress = false;
            }
            conn.Close();
            return "Success";
        }
        /// <summary>
        /// Runs a query on a MySQL connection. Unlike the SQL Server and ODBC versions, it does not
        /// check the connection state first. A closed connection surfaces as an exception from
        /// ExecuteReader, which GenericReader catches and returns as "Error". CurrentOffice may be
        /// null, in which case GenericReader uses office 1.
        /// </summary>
        public static string MySqlExecuteQuery(MySqlConnection MyConnection, string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true, int currentIndex = 0, string specialFlags = "", Office CurrentOffice = null, object[] values = null)
        {
            CurrentQuery = strQuery;
            try
            {
                QueryStart = DateTime.Now;

                // Values are bound as @p0, @p1 and so on by WithValues.
                using (DbCommand MySqlDatabaseCommand = WithValues(new MySqlCommand(strQuery, MyConnection), values))
                {
                    string Results = GenericReader(MySqlDatabaseCommand, pageSize, postUrl, currentIndex, returnResults, postResults, specialFlags, tableName: tableName, CurrentOffice: CurrentOffice);
                    if (Results == "Error")
                    {
                        return "Error";
                    }
                    else if (Results == "No Results" && !tableName.Contains("TempOD"))
                    {
                        return "No Results";
                    }
                    if (Results == "Boost")
                    {
                        return "Boost";
                    }
                    if (Results == "Table not found")
                    {
                        return "Table not found";
                    }
                    if (returnResults)
                    {
                        return Results;
                    }
                }

            }
            catch (Exception ex)
            {
                // Errors here are logged with office 1's bearer token, whichever office the query
                // was for.
                Errors.GeneralException(ex, "MySqlExecuteQuery", "new MySqlCommand", "", Office.GetOffice(1).BearerToken, "DrameTia.log");
            }
            finally
            {
                Config.QueryInProgress = false;
            }
            MyConnection.Close();
            return "Success";
        }
        /// <summary>
        /// Runs a query through the iAnywhere SQL Anywhere provider. No office is passed, so
        /// GenericReader posts and logs as office 1. "Table not found" is produced by GenericReader
        /// when this provider's SAException message contains "not found".
        /// </summary>
        public static string SybaseExecuteQuery(iAnywhere.Data.SQLAnywhere.SAConnection conn, string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true, int currentIndex = 0, string specialFlags = "")
        {
            Program.WriteLine("SybaseExecuteQuery() starting: " + strQuery, false, 11);
            CurrentQuery = strQuery;
            try
            {
                QueryStart = DateTime.Now;

                using (DbCommand SybaseDatabaseCommand = new iAnywhere.Data.SQLAnywhere.SACommand(strQuery, conn))
                {
                    // The iAnywhere SAException raised here is the type GenericReader catches
                    // specifically.
                    string Results = GenericReader(SybaseDatabaseCommand, pageSize, postUrl, currentIndex, returnResults, postResults, specialFlags, tableName: tableName);
                    if (Results == "Error")
                    {
                        return "Error";
                    }
                    if (Results == "No Results")
                    {
                        return "No Results";
                    }
                    if (Results == "Boost")
                    {
                        return "Boost";
                    }
                    if (Results == "Table not found")
                    {
                        return "Table not found";
                    }
                    if (returnResults)
                    {
                        return Results;
                    }
                }

            }
            catch (Exception ex)
            {
                Errors.GeneralException(ex, "SybaseExecuteQuery", "new SybaseCommand", "", Office.GetOffice(1).BearerToken, "DrameTia.log");
            }
            finally
            {
                Config.QueryInProgress = false;
            }
            conn.Close();
            return "Success";

        }
        /// <summary>
        /// Runs a query through the Sap SQL Anywhere provider, with optional bound values.
        /// GenericReader catches only the iAnywhere SAException type, so errors from this provider
        /// fall to its general handler and come back as "Error".
        /// </summary>
        public static string SybaseExecuteQueryNew(Sap.Data.SQLAnywhere.SAConnection conn, string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true, int currentIndex = 0, string specialFlags = "", object[] values = null)
        {
            Program.WriteLine("SybaseExecuteQueryNew() starting: " + strQuery, false, 11);
            CurrentQuery = strQuery;
            try
            {
                QueryStart = DateTime.Now;
                using (DbCommand SybaseDatabaseCommand = WithValues(new Sap.Data.SQLAnywhere.SACommand(strQuery, conn), values))
                {
                    string Results = GenericReader(SybaseDatabaseCommand, pageSize, postUrl, currentIndex, returnResults, postResults, specialFlags, tableName: tableName);
                    if (Results == "Error")
                    {
                        return "Error";
                    }
                    if (Results == "No Results")
                    {
                        return "No Results";
                    }
                    if (Results == "Boost")
                    {
                        return "Boost";
                    }
                    if (Results == "Table not found")
                    {
                        return "Table not found";
                    }
                    if (returnResults)
                    {
                        return Results;
                    }
                }
            }
            catch (Exception ex)
            {
                Errors.GeneralException(ex, "SybaseExecuteQuery", "new SybaseCommand", "", Office.GetOffice(1).BearerToken, "DrameTia.log");
            }
            finally
            {
                Config.QueryInProgress = false;
            }
            conn.Close();
            return "Success";

        }
        /// <summary>
        /// Runs a query on an Advantage connection through AdsCommand. No office is passed, so
        /// office 1 is used for posting and logging. It maps statuses the same way as the SQL
        /// Anywhere methods, except that "Table not found" is not separated out.
        /// </summary>
        public static string SoftdentExecuteQuery(AdsConnection conn, string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true, int currentIndex = 0, string specialFlags = "")
        {
            CurrentQuery = strQuery;
            try
            {
                QueryStart = DateTime.Now;

                using (DbCommand AdsTable = new AdsCommand(strQuery, conn))
                {
                    string Results = GenericReader(AdsTable, pageSize, postUrl, currentIndex, returnResults, postResults, specialFlags, tableName: tableName);
                    if (Results == "Error")
                    {
                        return "Error";
                    }
                    if (Results == "No Results")
                    {
                        return "No Results";
                    }
                    if (Results == "Boost")
                    {
                        return "Boost";
                    }
                    if (returnResults)
                    {
                        return Results;
                    }
                }
            }
            catch (Exception ex)
            {
                Errors.GeneralException(ex, "SoftdentExecuteQuery", "new SoftdentCommand", "", Office.GetOffice(1).BearerToken, "DrameTia.log");
            }
            finally
            {
                Config.QueryInProgress = false;
            }
            conn.Close();
            return "Success";
        }

        /// <summary>
        /// Central path for every provider. It runs the command, or uses rawData when that is
        /// supplied, and times the query. It classifies reader errors into status strings, then
        /// either returns the rows as JSON or filters and posts them. Returns "DbAccessError",
        /// "Table not found", "TryAgain", "Access denied", "Error", "No Results", "Success",
        /// "Boost" or the JSON string. Config.QueryInProgress is cleared on the exits of the second
        /// try.
        /// </summary>
        public static string GenericReader(DbCommand DatabaseCommand, int pageSize, string postUrl, int currentIndex, bool returnResults = false, bool postResults = true, string specialFlags = "", DataTable rawData = null, string tableName = "", Office CurrentOffice = null, DataProcessingStatistics tableInfo = null, string QueryRange = "NA")
        {
            string QuerySlow = "";
            // Refreshes the process uptime on each query, as a side effect.
            Config.appUptime = DateTime.Now - Process.GetCurrentProcess().StartTime;
            if (CurrentOffice == null)
            {
                CurrentOffice = Office.GetOffice(1);
            }

            // Records the time of the last query in the registry under the office's key, and in
            // Scheduling, before anything can fail.
            SetValue("Clinic-" + CurrentOffice.id, "DatabaseLastQuery", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Scheduling.LastDatabaseQuery = DateTime.Now;
            // When a database access error is flagged, nothing is run.
            if (Config.DbAccessError)
            {
                return "DbAccessError";
            }

            IDataReader dataReader = null;
            try
            {
                // A caller-supplied rawData skips the query. QueryTime then keeps whatever value
                // the previous query left.
                if (rawData == null)
                {
                    // Overrides any timeout the caller set. Every query read here has 300 seconds
                    // to run.
                    DatabaseCommand.CommandTimeout = 300;
                    using (DbDataReader reader = DatabaseCommand.ExecuteReader())
                    {
                        dataReader = reader;
                        // The schema table gives column names and .NET types, and QueryToDataTable
                        // uses it to build the columns before it reads any row.
                        DataTable dtSchema = dataReader.GetSchemaTable();
                        rawData = DatabaseTools.QueryToDataTable(dataReader, dtSchema);
                        QueryEnd = DateTime.Now;
                        // Rounded to milliseconds. For example, a start at 10:00:00.000 and an end
                        // at 10:00:04.2567 gives 4.257.
                        QueryTime = Math.Round(QueryEnd.Subtract(QueryStart).TotalSeconds, 3);
                        // Queries over 3 seconds get a JSON record that is later enriched with
                        // filtering counts and posted to the slowquery endpoint. The query text
                        // goes through JsonConvert so quotes and newlines in SQL stay valid JSON.
                        if (QueryTime > 3)
                        {
                            Program.WriteLine("Long query for {" + postUrl + "}, " + QueryTime + " seconds.");
                            QuerySlow = @"{
                                                        ""data"": [
                                                        {
                                                            ""QueryTime"":""" + QueryTime + @" seconds"",
                                                            ""Query"": " + JsonConvert.SerializeObject(CurrentQuery) + @",
                                                            ""TableName"": """ + tableName + @""" ,
                                                            ""URL"": """ + postUrl + @""",
                                                            ""ReturnedRows"": """ + rawData?.Rows.Count + @"""
                                                        }]
                                                    }";
                        }
                    }
                }
            }
            catch (iAnywhere.Data.SQLAnywhere.SAException saEx)
            {
                // A missing table from the iAnywhere provider is reported as a distinct status
                // instead of being logged as an error.
                if (saEx.Message.Contains("not found"))
                {
                    Config.QueryInProgress = false;
                    return "Table not found";
                }
                Errors.GeneralException(saEx, "Sybase - UniversalDatabaseTools", "Starting Reader: " + postUrl + " Query: " + DatabaseCommand.CommandText,
                    Office: Office.GetOffice(1).BearerToken, LogFileName: "DrameTia.log");
                return "Error";
            }
            catch (MySqlException mysqlEx)
            {
                Errors.MySQLException(mysqlEx, "Mysql - UniversalDatabaseTools", "Starting Reader: " + postUrl + " Query: " + DatabaseCommand.CommandText,
    BearerToken: CurrentOffice.BearerToken, LogFileName: "DrameTia.log");

                Config.QueryInProgress = false;
                return "Error";
            }
            catch (OdbcException odbcEx)
            {
                // FilterDatabaseErrors decides whether the ODBC error is worth retrying. If so,
                // nothing is logged here.
                if (FilterDatabaseErrors.FilterODBC(odbcEx) == "TryAgain")
                {
                    return "TryAgain";

                }
                // An ODBC message containing "20228" is posted to the office info endpoint as a
                // write-back access message, and a distinct status is returned.
                if (odbcEx.Message.Contains("20228"))
                {

                    string Error = @"{""data"": [{""Message"":""Write Back Access denied"",""type"":""Error""}]}";
                    PridaNor.Http.Post.PostMessage(BasicInfo.ServerUrl + "/api/connector/" + "officeinfo", Error, CurrentOffice.BearerToken);
                    Errors.DatabaseException(odbcEx, "Odbc - UniversalDatabaseTools", "Starting Reader: " + postUrl + " Query: " + DatabaseCommand.CommandText,
                        BearerToken: CurrentOffice.BearerToken, LogFileName: "DrameTia.log");
                    return "Access denied";
                }
                Errors.DatabaseException(odbcEx, "Odbc - UniversalDatabaseTools", "Starting Reader: " + postUrl + " Query: " + DatabaseCommand.CommandText,
    BearerToken: CurrentOffice.BearerToken, LogFileName: "DrameTia.log");
                return "Error";
            }
            catch (Exception ex)
            {
                Errors.GeneralException(ex, "General - UniversalDatabaseTools", "Starting Reader: " + postUrl + " Query: " + DatabaseCommand.CommandText,
    BearerToken: CurrentOffice.BearerToken, Office: "", LogFileName: "DrameTia.log");
                return "Error";
            }
            try
            {
                // Table names containing "TempOD" are exempt from the empty-result return, so
                // their empty results continue down the posting path.
                if (rawData.Rows.Count == 0 && !tableName.Contains("TempOD"))
                {
                    Config.QueryInProgress = false;
                    //We ran the query, but there are no results, so let's save everyone the time and just return a "No Results"
                    Program.WriteLine("We ran the query for {" + postUrl + "}, but there were no results. QueryTime: " + QueryTime + " seconds. Table name: " + tableName);
                    Scheduling.LastDatabaseQuery = DateTime.Now;
                    return "No Results";
                }

                // ProgressReport sets the shared row count and page count in SyncSettings.GarleVan
                // and logs the page breakdown.
                if (ProgressReport(rawData, pageSize, postUrl, returnResults, postResults) == "No Results" && !tableName.Contains("TempOD"))
                {
                    Config.QueryInProgress = false;
                    Program.WriteLine("We ran the query for {" + postUrl + "}, but there were no results. QueryTime: " + QueryTime + " seconds. Table name: " + tableName);
                    Scheduling.LastDatabaseQuery = DateTime.Now;
                    return "No Results";
                }

                // Return-only mode: the rows are serialized without filtering or posting, and the
                // slow-query record is not sent.
                if (returnResults && postResults == false)
                {

                    // Produces a JSON array of objects, one per row, with string values keyed by
                    // column. specialFlags can reshape each row through SpecialDataHandling.
                    string Result = JsonConvert.SerializeObject(ArrayToDictionary(rawData.AsEnumerable().Distinct().ToArray(), specialFlags));
                    Config.QueryInProgress = false;
                    if (QuerySlow != "")
                    {
                        dynamic Meta = JsonConvert.DeserializeObject(QuerySlow);
                        Meta["data"][0]["RowsAfterFiltering"] = 0;
                        Meta["data"][0]["RowsFilteredOut"] = Meta["data"][0]["ReturnedRows"];
                        Meta["data"][0]["CodeLocation"] = 0;


                        QuerySlow = JsonConvert.SerializeObject(Meta);
                    }
                    return Result;
                }

                // When neither postResults nor returnResults is set, the method skips straight to
                // the Boost check at the end.
                if (postResults)
                {
                    // Counts rows as read, before duplicate filtering.
                    Config.RecordsFound += rawData.Rows.Count;

                    // Tables with "clean" or "missing" in the name, case-insensitively, are posted
                    // in full each time. All other named tables send only rows that are not in
                    // their stored baseline.
                    if (!String.IsNullOrEmpty(tableName) && !tableName.ToLower().Contains("clean") && !tableName.ToLower().Contains("missing"))
                    {
                        rawData = FilterDuplicates(rawData, tableName, postUrl);
                    }
                    //This section is only reached after the filter. Means we have fewer rows to send up to the database
                    if (rawData == null || rawData.Rows.Count == 0)
                    {
                        Config.QueryInProgress = false;
                        Program.WriteLine("After filtering results for {" + postUrl + "}, there were no results. QueryTime: " + QueryTime + " seconds. Table name: " + tableName, false, 5);
                        Scheduling.LastDatabaseQuery = DateTime.Now;

                        //This segment updates the slow query document with the length of the query, but after filtering
                        //We already updated the time it took to query it and the number of results returned from the server

                        if (QuerySlow != "")
                        {
                            // CodeLocation 2 marks a slow query whose rows were all filtered out.
                            // The record is still posted, so the slow query is reported even
                            // though nothing is sent.
                            dynamic Meta = JsonConvert.DeserializeObject(QuerySlow);
                            Meta["data"][0]["RowsAfterFiltering"] = 0;
                            Meta["data"][0]["CodeLocation"] = 2;
                            QuerySlow = JsonConvert.SerializeObject(Meta);
                            PostJsonToServer.PostJSONData(SyncSettings.GarleVan.AssignedSyncServer + "/api/connector/" + "slowquery", QuerySlow, 1, CurrentOffice.id);
                        }
                        return "Success";
                    }
                    else
                    {
                        //This segment updates the slow query document with the length of the query, but after filtering
                        //We already updated the time it took to query it and the number of results returned from the server + time it took to filter it
                        if (QuerySlow != "")
                        {
                            // CodeLocation 3 marks a slow query that still has rows to send.
                            dynamic Meta = JsonConvert.DeserializeObject(QuerySlow);
                            Meta["data"][0]["RowsAfterFiltering"] = rawData.Rows.Count;
                            // For example, 500 rows returned and 120 left after filtering gives
                            // 380.
                            Meta["data"][0]["RowsFilteredOut"] = Convert.ToInt32(Meta["data"][0]["ReturnedRows"]) - rawData.Rows.Count;
                            Meta["data"][0]["CodeLocation"] = 3;
                            QuerySlow = JsonConvert.SerializeObject(Meta);
                            PostJsonToServer.PostJSONData(SyncSettings.GarleVan.AssignedSyncServer + "/api/connector/" + "slowquery", QuerySlow, 1, CurrentOffice.id);
                        }
                    }

                    //We have an actual count of the PageSize and Total Pages Now.
                    SyncSettings.GarleVan.TotalPages = rawData.Rows.Count / pageSize;
                    // TotalPages is recomputed from the filtered count. For example, 1,200 rows
                    // read, 250 left and a pageSize of 100 gives 2, which PaginatingSubmission
                    // treats as pages 0 to 2. A false result from it means a page failed to post
                    // or an HTTP error was flagged.
                    if (!PaginatingSubmission(currentIndex, pageSize, postUrl, rawData, specialFlags, tableName, CurrentOffice, QueryRange: QueryRange))
                    {
                        Program.WriteLine("======================= We got an error PaginatingSubmission ==============================");
                        Program.WriteLine("======================= " + postUrl + " ==============================");
                        Program.WriteLine("===========================================================================================");

                        Config.QueryInProgress = false;
                        return "Error";
                    }
                }
            }
            catch (Exception ex)
            {
                Errors.GeneralException(ex, "UniversalDatabaseTools", "Starting Reader: " + postUrl + " Query: " + DatabaseCommand.CommandText, "", Office.GetOffice(1).BearerToken, "DrameTia.log");
                return "Error";
            }
            finally
            {
                Config.QueryInProgress = false;
            }
            Scheduling.LastDatabaseQuery = DateTime.Now;
            // "Boost" means the result fit in less than one page, which suggests the caller has
            // caught up. Note that rawData here is the filtered table, so this counts rows sent,
            // not rows read. If the read, filtering or posting failed, the method has already
            // returned.
            if (rawData.Rows.Count < pageSize && !returnResults)
            {
                return "Boost";
            }

            return "Success";
        }
        /// <summary>
        /// On the first call for a tableName, a copy of the rows is stored as the comparison
        /// baseline and every row is returned. On later calls, only rows whose values differ by
        /// position from every baseline row are kept. Names containing "quarera" are never
        /// filtered.
        /// </summary>
        public static DataTable FilterDuplicates(DataTable rawData, string tableName, string postUrl)
        {
            if (tableName.ToLower().Contains("quarera"))
            {
                return rawData;
            }

            // Starts as a full copy, so if the comparison below throws, all rows are kept.
            DataTable FilteredOutRows = rawData.Copy();
            try
            {
                // First call for this name: the rows become the baseline and are all returned. The
                // baseline is not replaced by later calls, so it remains the first result set seen
                // until the tables are cleared or swapped.
                if (!DataSetComparisons.Tables.Contains(tableName))
                {
                    LastResultsTable = rawData.Copy();
                    LastResultsTable.TableName = tableName;
                    DataSetComparisons.Tables.Add(LastResultsTable);
                }
                else
                {
                    try
                    {
                        // DataRowComparer.Default compares rows value by value in column order.
                        // Rows from rawData that equal any baseline row are dropped, and Except
                        // also drops repeats within rawData. Example: baseline rows (1,A) and
                        // (2,B) with new rows (1,A) and (3,C) leave (3,C).
                        var newRows = rawData.AsEnumerable().Except(DataSetComparisons.Tables[tableName].AsEnumerable(), DataRowComparer.Default);
                        FilteredOutRows = newRows.Any() ? newRows.CopyToDataTable() : new DataTable();

                        // This only commits pending changes on the baseline. The new rows are not
                        // merged into it.
                        DataSetComparisons.Tables[tableName].AcceptChanges();
                    }
                    catch (Exception ex)
                    {
                        Program.WriteLine("Error filtering data for { " + tableName + " }, Error was:\n" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Program.WriteLine("There was a problem creating DataSetComparisons tables. Error: " + ex.Message, WriteToLogs: true, Severity: 5);
            }

            // For names containing "clean" or "customreports", rawData is returned unfiltered in
            // both branches. The check only decides whether "same results" is logged.
            if (tableName.ToLower().Contains("clean") || tableName.ToLower().Contains("customreports"))
            {
                //Did we filter out all the results?
                if (FilteredOutRows == null || FilteredOutRows.Rows.Count == 0)
                {
                    Program.WriteLine("{" + postUrl + "} has the same results as last time, not sending. QueryTime: " + QueryTime + " seconds", false, 5);
                    Scheduling.LastDatabaseQuery = DateTime.Now;
                    return rawData;
                }
            }
            else
            {
                // Other table names get only the rows that were not in the baseline. This may be
                // an empty table with no columns.
                rawData = FilteredOutRows;
            }
            return rawData;
        }

        /// <summary>
        /// Looks up rows whose first column equals ToCheck's first value, then returns true only
        /// when exactly one row matches and its values differ from ToCheck. It returns false when
        /// there is no match, an identical match or several matches.
        /// </summary>
        public static bool CheckRow(DataRow ToCheck, DataTable CheckAgainst)
        {

            // The value is put into the filter expression unquoted. For example, a first column Id
            // and a value of 5 gives "Id = 5". A string value would be read as a column name or
            // expression by DataTable.Select.
            string expression = CheckAgainst.Columns[0].ColumnName + " = " + ToCheck[0].ToString();
            DataRow[] filteredrows = CheckAgainst.Select(expression);
            foreach (DataRow row in filteredrows)
            {

                var itemArray = row.ItemArray;
                var itemArry = ToCheck.ItemArray;
                // The Length == 1 test is inside the loop, so with two or more key matches no row
                // can return true.
                if (!itemArray.SequenceEqual(itemArry) && filteredrows.Length == 1)
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Copies every row from an open reader into a new DataTable whose columns come from the
        /// schema table. Binary columns become hex strings. If building columns or reading fails,
        /// the error is written to the console and the rows read so far are returned. With a null
        /// schema, the table has no columns and each added row is empty.
        /// </summary>
        public static DataTable QueryToDataTable(IDataReader reader, DataTable dtSchema, string tableName = "")
        {
            var dataTableSchema = new List<DataColumn>();
            DataTable dataTable = new DataTable();
            if (dtSchema != null)
            {
                try
                {
                    foreach (DataRow dataRow in dtSchema.Rows)
                    {
                        string columnName = Convert.ToString(dataRow["ColumnName"]);
                        // The schema's DataType is used as is, except byte[] columns, which are
                        // recreated as string columns to hold the hex text written below.
                        DataColumn column = new DataColumn(columnName, (Type)dataRow["DataType"]);
                        if (column.DataType == typeof(byte[]))
                        {
                            column = new DataColumn(columnName, typeof(string));
                        }
                        else
                        {

                            column = new DataColumn(columnName, (Type)dataRow["DataType"]);

                        }
                        column.Unique = false;
                        column.AllowDBNull = true;
                        column.AutoIncrement = false;
                        dataTableSchema.Add(column);
                        dataTable.Columns.Add(column);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("QueryToDataTable building column names. Error: " + ex.Message);
                }
            }
            string LastColumn = "";
            try
            {
                while (reader.Read())
                {
                    DataRow dataRow = dataTable.NewRow();
                    for (int i = 0, cnt = dataTableSchema.Count; i < cnt; i++)
                    {
                        LastColumn = dataTableSchema[i].ToString();
                        // The check is per value, not per column, so DBNull in a binary column is
                        // stored as DBNull rather than as hex.
                        if (reader[i].GetType() == typeof(byte[]))
                        {
                            // Bytes become uppercase hex with the dashes removed. For example,
                            // 0x0A, 0xFF becomes "0A-FF" and then "0AFF".
                            dataRow[dataTableSchema[i]] = BitConverter.ToString((byte[])reader[i]).Replace("-", "");
                        }
                        else
                        {
                            dataRow[dataTableSchema[i]] = reader[i];
                        }

                    }
                    dataTable.Rows.Add(dataRow);
                }
            }
            catch (Exception ex)
            {
                // LastColumn names the column being copied when the error happened, which
                // pinpoints conversion failures.
                Console.WriteLine("QueryToDataTable reader.Read(). Error on Column" + LastColumn + " Error: " + ex.Message);
            }
            return dataTable;
        }
        /// <summary>
        /// Parses JSON into a DataTable through Newtonsoft's DataTable converter. Null, empty or
        /// unparsable input gives an empty table instead of an exception.
        /// </summary>
        public static DataTable ToDataTable(string TableData)
        {
            if (string.IsNullOrEmpty(TableData))
            {
                return new DataTable();
            }

            try
            {
                return (DataTable)JsonConvert.DeserializeObject(TableData, (typeof(DataTable)));
            }
            catch
            {
                return new DataTable();
            }
        }

        /// <summary>
        /// Stores the row count and page count in the shared SyncSettings.GarleVan state, which
        /// PaginatingSubmission and its page metadata read. Returns "No Results" only when there
        /// are no rows and results were requested.
        /// </summary>
        public static string ProgressReport(DataTable rawData, int pageSize, string postUrl, bool returnResults, bool postResults)
        {
            SyncSettings.GarleVan.CurrentRows = rawData.Rows.Count;                                  //Set the overall row counter to the total amount of rows
            // Integer division gives the index of the last page. For example, 250 rows at 100 per
            // page gives 2, so the logged count is 3 pages. A pageSize of 0 throws here, and
            // GenericReader catches it and returns "Error".
            SyncSettings.GarleVan.TotalPages = rawData.Rows.Count / pageSize;       //Do a quick division to determine the total amount of pages

            if ((SyncSettings.GarleVan.CurrentRows == 0) && returnResults)
            {
                Program.WriteLine("(ProgressReport) We ran the query for {" + postUrl + "}, but there were no results. Exiting before posting to server to prevent errors.", false, 8);
                return "No Results";
            }
            Program.WriteLine("(ProgressReport) We ran the query for {" + postUrl + "}, there is a total of " + SyncSettings.GarleVan.CurrentRows + " rows separated into " + (SyncSettings.GarleVan.TotalPages + 1) + " pages. QueryTime: " + QueryTime + " seconds", false, 8);
            return "Results Found";
        }

        /// <summary>
        /// Turns each DataRow into a column-to-string dictionary for JSON serialization. DBNull
        /// values become empty strings through ToString. Dictionary.Add throws if two columns yield
        /// the same key.
        /// </summary>
        public static ArrayList ArrayToDictionary(IEnumerable pageData, string specialFlags)
        {
            var rows = new ArrayList();
            foreach (DataRow currentRow in pageData)
            {
                DataRow row = currentRow;
                var metaItem = new Dictionary<string, string>();
                // With any special flags, the whole row is converted by SpecialDataHandling and
                // the plain column loop is skipped.
                if (!String.IsNullOrEmpty(specialFlags) && (specialFlags.Length > 0))
                {
                    metaItem = SpecialDataHandling.ManipulateData(row, specialFlags);

                }
                else
                {

                    for (int i = 0; i <= row.ItemArray.Length - 1; i++)
                    {
                        metaItem.Add(row.GetColumn(i), row.ItemArray[i].ToString());
                    }

                }
                rows.Add(metaItem);
            }
            return rows;
        }

        /// <summary>
        /// Posts rawData in pages from currentIndex onward, one thread per page, then waits for all
        /// of them. It returns false on a flagged HTTP error, a thread setup failure or any failed
        /// post, and true when every post succeeded or a stop was requested. On a stop it returns
        /// immediately without waiting for threads already started.
        /// </summary>
        public static bool PaginatingSubmission(int currentIndex, int pageSize, string postUrl, DataTable rawData, string specialFlags, string tableName = "", Office CurrentOffice = null, string QueryRange = "NA")
        {
            List<JSONDataOutput.MultiThread.PostParams> multiThreadActions = new List<JSONDataOutput.MultiThread.PostParams>();

            // Relies on TotalPages having been set from the same rawData and pageSize. The upper
            // bound is inclusive, so a final partial page is covered.
            for (int recordTracker = currentIndex; recordTracker <= SyncSettings.GarleVan.TotalPages; recordTracker++)
            {

                //Did someone hit stop?
                if (Config.stopProcess)
                {
                    return true;
                }
                //HTTP Error?
                else if (Config.HttpError)
                {
                    return false;
                }

                Program.WriteLine("Page " + (currentIndex + 1) + " out of " + (SyncSettings.GarleVan.TotalPages + 1), false, 1);

                // currentIndex is advanced at the end of each pass, so it tracks the page number
                // alongside recordTracker. For example, with pageSize 100, page 2 takes rows 200
                // to 299.
                DataRow[] pageData = rawData.AsEnumerable().Skip(currentIndex * pageSize).Take(pageSize).ToArray();      //Take the IndexCounter, and skip ahead to get our "page" see what I did there?
                ArrayList rows = ArrayToDictionary(pageData, specialFlags);

                var Meta = new SyncSettings.GarleVan.RecordMetadata();
                Meta.FirstRecord = currentIndex * pageSize;
                // For example, with pageSize 100 and 250 rows: page 0 gives 0 to 100, page 1 gives
                // 100 to 200, and page 2 gives 200 to 250.
                Meta.LastRecord = recordTracker > 0 ? (currentIndex * pageSize) + (rows.Count) : (rows.Count);
                Meta.TotalRecords = SyncSettings.GarleVan.CurrentRows;
                Meta.PMS = Config.program_name;
                Meta.Page = (currentIndex + 1) + " out of " + (SyncSettings.GarleVan.TotalPages + 1);

                var metadataJson = Meta;

                // Happens when the row count is an exact multiple of pageSize: the extra page the
                // inclusive bound allows is empty and is skipped without a post.
                if (rows.Count == 0)
                {
                    currentIndex += 1;
                    continue;
                }
                string rowsJson = null;

                //If it is a quarera URL, encapsulate it in a different part of the JSON
                //this is required because we will be posting to others.
                if (!postUrl.Contains("quarera"))
                {
                    // Standard envelope: the rows under data, plus page metadata with query time,
                    // machine, program, query range and whether posting is compressed.
                    var quareraData = new SyncSettings.GarleVan.FormattedJson();
                    quareraData.data = rows;
                    quareraData.meta = metadataJson;
                    quareraData.meta.QueryTime = QueryTime;
                    quareraData.meta.ComputerName = Config.computerName;
                    quareraData.meta.PMS = Config.program_name;
                    quareraData.meta.QueryRange = QueryRange;
                    quareraData.meta.PostingCompressed = Config.INIConfig["SyncOptions"]["PostCompressed"] == "true" ? "true" : "false";
                    rowsJson = JsonConvert.SerializeObject(quareraData);
                }
                else
                {
                    // URLs containing "quarera" are sent with the office's account ID and
                    // integration key instead of page metadata. The match here is case-sensitive.
                    var quareraData = new SyncSettings.Quarera.FormattedJson();

                    // The post type is the URL without "quarera/", matched in any case. For
                    // example, "quarera/patients" gives "patients".
                    string TempURL = Regex.Replace(postUrl, "quarera/", string.Empty, RegexOptions.IgnoreCase);
                    //Add each result to a metaItem object
                    quareraData.Results = rows;
                    quareraData.AcctDetails.AccountID = CurrentOffice.QuareraAccountID ?? "";
                    quareraData.AcctDetails.AccountName = "";
                    quareraData.AcctDetails.IntegrationKey = CurrentOffice.QuareraIntegrationKey ?? "";
                    quareraData.AcctDetails.PostType = TempURL;
                    rowsJson = JsonConvert.SerializeObject(quareraData);
                    Program.WriteLine("Quarera ID:" + quareraData.AcctDetails.AccountID);
                }


                try
                {
                    Thread postThread = new Thread(JSONDataOutput.MultiThread.MultiThreadPostThead);

                    JSONDataOutput.MultiThread.PostParams postParams = new JSONDataOutput.MultiThread.PostParams();
                    postParams.postUrl = postUrl;
                    postParams.json = rowsJson;
                    postParams.callingThread = postThread;
                    postParams.records = pageData.Length;
                    postParams.CurrentOffice = CurrentOffice;
                    // The delays add up: load 50 sleeps 40,000 ms, and load 80 sleeps 64,000 plus
                    // 120,000 ms before the page thread starts.
                    if (SyncSettings.GarleVan.SyncServerLoad > 40)
                    {
                        Thread.Sleep((int)(SyncSettings.GarleVan.SyncServerLoad * 800));
                        Program.WriteLine("Adding Delay of: " + (int)(SyncSettings.GarleVan.SyncServerLoad * 800));
                    }
                    if (SyncSettings.GarleVan.SyncServerLoad > 70)
                    {
                        Thread.Sleep((int)(SyncSettings.GarleVan.SyncServerLoad * 1500));
                        Program.WriteLine("Adding Delay of: " + (int)(SyncSettings.GarleVan.SyncServerLoad * 1500));
                    }
                    if (SyncSettings.GarleVan.SyncServerLoad > 100)
                    {
                        Thread.Sleep((int)(SyncSettings.GarleVan.SyncServerLoad * 5000));
                        Program.WriteLine("Adding Delay of: " + (int)(SyncSettings.GarleVan.SyncServerLoad * 5000));
                    }
                    // postParams holds the thread, so the join loop below can wait on it and read
                    // its result.
                    postThread.Start(postParams);
                    postThread.IsBackground = true;
                    multiThreadActions.Add(postParams);

                    // Spaces thread starts by 200 ms per page.
                    Thread.Sleep(200);
                }
                catch (Exception ex)
                {
                    Errors.GeneralException(ex, "UniversalDatabaseFunctions", "Threading", null, CurrentOffice.BearerToken, "DrameTia.log");
                    return false;
                }
                currentIndex += 1;

            }
            // Every started thread is joined before deciding, so the method does not return false
            // until all pages have finished.
            bool AnyErros = false;
            foreach (JSONDataOutput.MultiThread.PostParams postThread in multiThreadActions)
            {
                postThread.callingThread.Join();
                if (!postThread.result)
                {
                    AnyErros = true;
                }
            }

            if (AnyErros)
            {
                // After a failed post, the method pauses before returning false.
                Thread.Sleep(Config.MediumWait * 10);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the stored baseline for tableName with tableName + "Temp" and returns the
        /// baseline rows that have no match in the Temp table. The Temp table then becomes the
        /// baseline under the plain name. Both tables must already exist in DataSetComparisons.
        /// </summary>
        public static DataTable FilterDataTable(string tableName)
        {
            var setresult1 = DataSetComparisons.Tables[tableName];
            var setresult2 = DataSetComparisons.Tables[tableName + "Temp"];

            var results = getDiffRecords(setresult1, setresult2);

            // The old baseline is removed first, so that renaming the Temp table to the plain name
            // does not clash.
            DataSetComparisons.Tables.Remove(tableName);
            DataSetComparisons.Tables[tableName + "Temp"].TableName = tableName;
            return results;
        }

        /// <summary>
        /// Returns the rows of FirstDataTable that have no row in SecondDataTable with equal values
        /// in every column, matched by position. When SecondDataTable has no columns,
        /// FirstDataTable itself is returned, not a copy. Example: first (1,A),(2,B) and second
        /// (1,A) gives (2,B).
        /// </summary>
        public static DataTable getDiffRecords(DataTable FirstDataTable, DataTable SecondDataTable)
        {
            // An empty second table has no columns to relate, so every first row counts as new.
            if (SecondDataTable.Columns.Count == 0)
            {
                return FirstDataTable;
            }


            //Create Empty Table
            DataTable ResultDataTable = new DataTable("ResultDataTable");

            //use a Dataset to make use of a DataRelation object
            using (DataSet ds = new DataSet())
            {
                while (ds.Tables.Count > 0)
                {
                    var d = ds.Tables[0];
                    if (ds.Tables.CanRemove(d))
                    {
                        ds.Tables.Remove(d);
                    }
                }

                //Add tables
                ds.Tables.AddRange(new DataTable[] { FirstDataTable.Copy(), SecondDataTable.Copy() });

                //Get Columns for DataRelation
                DataColumn[] firstColumns = new DataColumn[ds.Tables[0].Columns.Count];
                for (int i = 0; i < firstColumns.Length; i++)
                {
                    firstColumns[i] = ds.Tables[0].Columns[i];
                }

                DataColumn[] secondColumns = new DataColumn[ds.Tables[1].Columns.Count];
                for (int i = 0; i < secondColumns.Length; i++)
                {
                    secondColumns[i] = ds.Tables[1].Columns[i];
                }

                //Create DataRelation
                DataRelation r1 = new DataRelation(string.Empty, firstColumns, secondColumns, false);
                // A relation over all columns needs the same number of columns with matching types
                // in both tables. The DataRelation constructor throws otherwise.
                ds.Relations.Add(r1);

                DataRelation r2 = new DataRelation(string.Empty, secondColumns, firstColumns, false);
                ds.Relations.Add(r2);



                for (int i = 0; i < FirstDataTable.Columns.Count; i++)
                {
                    ResultDataTable.Columns.Add(FirstDataTable.Columns[i].ColumnName, FirstDataTable.Columns[i].DataType);
                }

                ResultDataTable.BeginLoadData();
                // The relation works on copies, so the caller's tables are not linked by it.
                foreach (DataRow parentrow in ds.Tables[0].Rows)
                {
                    // A parent row with no child row under r1 has no identical row in the second
                    // table, so it is kept.
                    DataRow[] childrows = parentrow.GetChildRows(r1);
                    if (childrows == null || childrows.Length == 0)
                    {
                        ResultDataTable.LoadDataRow(parentrow.ItemArray, true);
                    }
                }
                ResultDataTable.EndLoadData();

            }
            return ResultDataTable;
        }


        /// <summary>
        /// Drops every stored baseline, so the next FilterDuplicates call for any name stores a new
        /// baseline and returns all rows. A failure is only logged.
        /// </summary>
        public static void ClearDataComparisons()
        {
            try
            {
                // Always takes the first table, because removing one shifts the rest down.
                while (DataSetComparisons.Tables.Count > 0)
                {
                    var d = DataSetComparisons.Tables[0];
                    if (DataSetComparisons.Tables.CanRemove(d))
                    {
                        DataSetComparisons.Tables.Remove(d);
                    }

                }
            }
            catch (Exception ex)
            {
                Program.WriteLine("Error clearing out old DataSetComparisons. Error: " + ex.Message);
            }
        }

    }

}
