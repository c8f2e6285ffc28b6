/*
 * Builds a connection to one clinic's SQL Server database, waits until it is open, and passes the
 * query to DatabaseTools.SqlExecuteQuery, which pages and posts the rows. Every query method in
 * this document goes through ExecuteQuery and branches on its string result: "Error", "No
 * Results", "Success", or the raw result when returnResults is true. The connection lives in one
 * static field that every call replaces.
 */
using System;
using Quartz;
using System.Data.Odbc;
using System.Data.SqlClient;
using DrameTia.Settings;
using PridaNor.Helpers;
using PridaNor;

namespace DrameTia.Database.Dolphin
{
	public class DB
	{
		/// <summary>
		/// Shared by all callers and overwritten on each ExecuteQuery call.
		/// </summary>
		static SqlConnection DolphinConnection = null;

        public static string ExecuteQuery(string strQuery, int pageSize, string tableName, string postUrl, bool returnResults = false, bool postResults = true, int CurrentIndex = 0, string specialFlags="", int CurrentClinic = 1)
		{
			
			// Tabs and line breaks become spaces, so the multi-line query text reaches the server
			// as one line.
			strQuery = System.Text.RegularExpressions.Regex.Replace(strQuery, @"\t|\n|\r", " ");
			
            Config.GetConfig(false);


			var officeData = Office.GetOffice(CurrentClinic);

			try
			{
				var builder = new OdbcConnectionStringBuilder();
				// By default this uses Windows integrated login to the office's DbHostname.
				builder.Add("Server", officeData.DbHostname);       
				builder.Add("Trusted_Connection", "True");
				builder.Add("Database", "DolphinPlatform");

				// If DolphinRemoteDB holds any value, the builder is replaced with a SQL login
				// taken from the Clinic-1 section, whichever clinic is being queried. The stored
				// password goes through StringCipher.AttemptDecrypt first.
				if (!string.IsNullOrEmpty(Config.INIConfig["SyncOptions"]["DolphinRemoteDB"]))
				{
					builder = new OdbcConnectionStringBuilder();
									builder.Add("Server", officeData.DbHostname);
									builder.Add("Database", "DolphinPlatform");
					builder.Add("User Id", Config.INIConfig["Clinic-1"]["DbUserName"]);
					builder.Add("Password", StringCipher.AttemptDecrypt(Config.INIConfig["Clinic-1"]["DbPassword"], "Dolphin"));
				}



                //SqlConnection
                try
                {
					
					DolphinConnection = new SqlConnection(builder.ConnectionString);
                }
                 catch (Exception e)
                {
                    // This flag is cleared again once a query call completes below.
                    Config.DbAccessError = true;
                    Console.WriteLine("Exception connecting to SQL Server: " + e.Message);
                }

                if (DolphinConnection == null)
				{
					Program.WriteLine("DolphinConnection == null", false, 8, false);
					return "Error";
				}
			}
			catch (Exception e)
			{
				Program.WriteLine("Error setting up Dolphin ConnectionString:" + e.Message, false, 8, false);
				return "Error";
			}

			try
			{

				// Loops until the connection is Open. In busy or broken states it sleeps
				// ShortWait, and in Closed it tries Open. A failed Open pauses and then returns
				// "Error".
				while (DolphinConnection.State != System.Data.ConnectionState.Open)
				{
					try
					{
						if (DolphinConnection.State == System.Data.ConnectionState.Broken ||
							DolphinConnection.State == System.Data.ConnectionState.Connecting ||
							DolphinConnection.State == System.Data.ConnectionState.Executing ||
							DolphinConnection.State == System.Data.ConnectionState.Fetching)
						{
							System.Threading.Thread.Sleep(Config.ShortWait);
						}
						else
						{
							if (DolphinConnection.State == System.Data.ConnectionState.Closed)
							{
								try
								{
									DolphinConnection.Open();
								}
								catch (Exception e)
								{
									// A ping decides the pause: Config.LongWait if the host
									// answers, otherwise 1800000 ms (30 minutes). Either pause
									// blocks the calling thread.
									if (General.PingHost(Config.INIConfig["Clinic-1"]["DbHostname"]))
									{
										Program.WriteLine(DateTime.Now.ToString() + " [Error] Error connecting to Dolphin database. Server is pingable: " + e.Message, true, 1, false);
										
										System.Threading.Thread.Sleep(Config.LongWait);
									}
									else
									{
										Program.WriteLine(DateTime.Now.ToString() + " [Error] Error connecting to database, unable to ping", true, 1, false);

										System.Threading.Thread.Sleep(1800000);
									}
									return "Error";
								}
								System.Threading.Thread.Sleep(Config.MiniWait);
							}
						}
					}
					catch (OdbcException e)
					{
						// ODBC errors are reported with clinic 1's token, and the loop keeps
						// trying.
						PridaNor.Errors.DatabaseException(e, postUrl, "Opening Dolphin Connection ODBC", Office.GetOffice(1).BearerToken, "DrameTia.log");                      
					}

					System.Threading.Thread.Sleep(Config.ShortWait);
					
				}
            }
            catch (Exception e)
            {
				// Other exceptions here are only logged, and execution still goes on to the query.
				Program.WriteLine("Error opening Dolphin Connection:" + e.Message, false, 8, false);
            }

			try
			{
				var result = DatabaseTools.SqlExecuteQuery(
					DolphinConnection,
					strQuery, pageSize, tableName, postUrl, returnResults, postResults, CurrentIndex, specialFlags, CurrentClinic);


				//successfully connected to the database after failing access -- reset error boolean
				Config.DbAccessError = false;

				// "Error" and "No Results" pass through unchanged, because callers compare these
				// exact strings.
				if (result == "Error")
				{
					return "Error";
				}

				if (result == "No Results")
				{
					return "No Results";
				}

				// The raw result is returned only when returnResults is true; otherwise a
				// non-error result becomes "Success".
				if (returnResults)
				{
					return result;
				}
			}
			catch (Exception e)
			{				
				Program.WriteLine("Error running query for Dolphin:" + e.Message, false, 8, false);
				return "Error";
			}

            return "Success";
		}
	}

}
