/*
 * Gathers settings and account checks for the user-creation form. A readme XML file fills a
 * Partner record, and registry values under a vendor subkey supply paths, the server name and the
 * database name. Those values build an ODBC connection, which stored-procedure calls use to check
 * practice passwords, provider rights, names and passwords. Registry lookups go through
 * GetAppSettingsString, which tries the current-user hive before the local-machine hive. Each
 * database helper opens its own connection through ConnectToDB, runs one call and reads at most
 * the first row, so no connection is shared between helpers.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using System.Data.Odbc;
using System.Configuration;


namespace DDPCreateUser
{
    class HelperFuncs
    {
        /// <summary>
        /// Used as the prefix that GetRegistryObject joins with a section name such as General to
        /// form the subkey path.
        /// </summary>
        private static string PELNERO_SUBKEYPATH = @"Software\\Pelnero Dental Systems, Inc.\\Pelnero\\";

        /// <summary>
        /// Reads the XML in file and copies the values it recognises into part, matching element
        /// names case-insensitively; returns true only when the file exists and its path text
        /// contains the user name read from it. After a matched start tag, one more Read moves to
        /// its content, and only a text node is taken, so an empty element leaves the user name and
        /// version unchanged.
        /// </summary>
        internal static bool loadReadMe(string file, ref Partner part)
        {
            bool issafe = true;
            if (File.Exists(file))
            {
                using (System.IO.StreamReader readmefile = System.IO.File.OpenText(file))
                {
                    // The whole file is read into a string first, and the XML reader parses that
                    // string.
                    using (XmlReader textReader = XmlReader.Create(new System.IO.StringReader(readmefile.ReadToEnd())))
                    {
                        while (textReader.Read())
                        {
                            XmlNodeType nType = textReader.NodeType;
                            // if node type is an element
                            if (nType == XmlNodeType.Element)
                            {
                                if (textReader.Name.ToLower().Equals("username"))
                                {
                                    textReader.Read();
                                    if (textReader.NodeType.Equals(XmlNodeType.Text))
                                    {
                                        part.partner_user_name = textReader.Value;
                                    }
                                }
                                else if (textReader.Name.ToLower().Equals("writedescription"))
                                {
                                    textReader.Read();
                                    if (textReader.NodeType.Equals(XmlNodeType.Text))
                                    {
                                        // A comma list such as a,b,c becomes three entries;
                                        // nothing is trimmed, so spaces after commas stay inside
                                        // the entries.
                                        part.writeDesc = textReader.Value.Split(',');
                                    }
                                    else
                                    {
                                        // An element with no text still yields a one-entry array
                                        // holding an empty string, so code that indexes the first
                                        // entry finds a value.
                                        part.writeDesc = new string[1];
                                        part.writeDesc[0] = string.Empty;
                                    }
                                }
                                else if (textReader.Name.ToLower().Equals("createuserversion"))
                                {
                                    textReader.Read();
                                    if (textReader.NodeType.Equals(XmlNodeType.Text))
                                    {
                                        part.create_user_version = textReader.Value;
                                    }
                                }
                            }
                        }
                    }
                }
                // check if file is really read me. Look for Partner User Name
                if (!file.Contains(part.partner_user_name))
                {
                    // This branch compares the user name against the file path string, not against
                    // the file contents, and marks the result false when the path does not contain
                    // it.
                    LogFile.WriteToLogFile(string.Format("UserName: {0} Invalid credentials", part.partner_user_name));
                    issafe = false;
                }
            }
            else
            {
                // A missing file leaves part untouched, so the logged name is whatever part held
                // on entry.
                LogFile.WriteToLogFile(string.Format("UserName: {0} ReadMe missing", part.partner_user_name));
                issafe = false;
            }
            return issafe;
        }

        /// <summary>
        /// Opens subKeyPath plus strSection under HiveKey and returns the named value. Returns null
        /// when the key or value is absent, or when any exception is thrown, which is logged first.
        /// The subkey is closed whether or not the value was found.
        /// </summary>
        private static object GetRegistryObject(RegistryKey HiveKey, string subKeyPath, string strSection, string strValue)
        {
            RegistryKey objSubkey;
            objSubkey = null;
            object ret = null;
                try
                {
                    objSubkey = HiveKey.OpenSubKey(subKeyPath + strSection);

                    if (objSubkey != null)
                    {
                        ret = objSubkey.GetValue(strValue);

                        if (ret != null)
                        {
                            objSubkey.Close();
                            return ret;
                        }

                        objSubkey.Close();
                    }
                }
                catch (Exception exc)
                {
                    LogFile.WriteToLogFile(string.Format("Error! GetRegistryObject: {0}", strValue + " - " + exc.Message));
                    return null;
                }
                return null;
        }

        /// <summary>
        /// Looks in HKEY_CURRENT_USER first and falls back to HKEY_LOCAL_MACHINE, so a per-user
        /// value overrides a machine-wide one; an empty string comes back when neither hive has it.
        /// </summary>
        private static String GetAppSettingsString(string subKeyPath, string strSection, string strValue, string strDefault)
        {
            object objValue;

            objValue = GetRegistryObject(Registry.CurrentUser, subKeyPath, strSection, strValue);
            if (objValue != null)
            {
                return objValue.ToString();
            }

            objValue = GetRegistryObject(Registry.LocalMachine, subKeyPath, strSection, strValue);
            if (objValue != null)
            {
                return objValue.ToString();
            }

            return "";
        }

        /// <summary>
        /// Reads a value from the General section by key; an exception is logged and becomes an
        /// empty string, the same result as a missing value.
        /// </summary>
        internal static string GetDTXPath(string key)
        {
            try
            {
                return GetAppSettingsString(PELNERO_SUBKEYPATH, "General", key, "");
            }
            catch (Exception exc)
            {
                LogFile.WriteToLogFile(string.Format("Error! Get path {0}", key + " failed  - " + exc.Message));
            }
            return "";
        }

        internal static string GetCommonShareLocalPath()
        {
            return GetAppSettingsString(PELNERO_SUBKEYPATH, "General", "CommonPath", "");
        }

        /// <summary>
        /// Runs the permission procedure with the fixed arguments '-PR-' and 0 and returns true
        /// only when the first column of the first row is zero. For example, a code of 0 gives true
        /// and 1 gives false. A connection or query failure, or an empty result, gives false.
        /// </summary>
        internal static bool ArePracticePasswordsEnabled()
        {
            bool ret = false;
            OdbcConnection objConn = new OdbcConnection();
            OdbcCommand cmd = new OdbcCommand();
            try
            {
                ConnectToDB(ref objConn, ref cmd);
            }
            catch (Exception e)
            {
                LogFile.WriteToLogFile(string.Format("Data Access Form (Practice PW enabled) - {0}", e.Message));
                return false;
            }


            OdbcDataReader res;
            try
            {
                cmd.CommandText = "call admin.p_sp_validatedtxperm('-PR-',0)";
                res = cmd.ExecuteReader();

                // no response record means that no passwords are in the system
                if (res.Read())
                {
                    ret = !Convert.ToBoolean(res.GetInt16(0)); // check the return code
                    res.Close();
                }
            }
            catch (Exception e)
            {
                LogFile.WriteToLogFile(string.Format("Data Access Form (Practice PW enabled) - {0}", e.Message));
                return false;
            }
            objConn.Close();
            objConn.Dispose();
            return ret;

        }

        /// <summary>
        /// Calls the same permission procedure with the user name and option as parameters. Unlike
        /// ArePracticePasswordsEnabled, it reads the second column and grants rights only when that
        /// value equals 1. A null user name is sent as an empty string, and no row or a query error
        /// gives false.
        /// </summary>
        internal static bool DoesProvHaveRights(string un, int option)
        {
            bool ret = false;
            OdbcConnection objConn = new OdbcConnection();
            OdbcCommand cmd = new OdbcCommand();

            ConnectToDB(ref objConn, ref cmd);

            try
            {
                cmd.CommandText = "call admin.p_sp_validatedtxperm(?,?)";
                // ODBC binds parameters by position to the ? markers, so the add order must match
                // the procedure's argument order; the @ names play no part in matching.
                cmd.Parameters.AddWithValue("@un", un ?? string.Empty);
                cmd.Parameters.AddWithValue("@option", option);
                OdbcDataReader res = cmd.ExecuteReader();
                if (res.Read())
                {
                    ret = res.GetInt16(1) == 1; // is user authorized
                    res.Close();
                }
            }
            catch (Exception e)
            {
                LogFile.WriteToLogFile(string.Format("Data Access Form (Authorize Provider rights) - {0}", e.Message));
                return false;
            }
            objConn.Close();
            objConn.Dispose();
            return ret;
        }

        /// <summary>
        /// GetProvName
        /// </summary>
        internal static bool GetProvName(string un, ref string lname, ref string fname)
        {
            // Sends the user name with an empty password to the name/password procedure and, when
            // a row comes back, copies its second and third columns into lname and fname; with no
            // row, both ref values keep what the caller passed.
            bool ret = false;
            // Connect to the database
            OdbcConnection objConn = new OdbcConnection();
            OdbcCommand cmd = new OdbcCommand();

            ConnectToDB(ref objConn, ref cmd);
            try
            {
                cmd.CommandText = "call admin.p_sp_validatedtxunpw(?,'')";
                cmd.Parameters.AddWithValue("@un", un ?? string.Empty);
                OdbcDataReader res = cmd.ExecuteReader();
                if (res.Read())
                {
                    // GetValues fills only as many slots as the array holds, so at most four
                    // columns are copied, and entries 1 and 2 are taken as last and first name.
                    object[] od = new object[4];
                    res.GetValues(od);
                    res.Close();

                    lname = od[1].ToString();
                    fname = od[2].ToString();
                }
            }
            catch (Exception e)
            {
                LogFile.WriteToLogFile(string.Format("Data Access Form (Get Provider name) - {0}", e.Message));
                ret = false;
            }
            objConn.Close();
            objConn.Dispose();
            return ret;
        }

        /// <summary>
        /// IsProvNameAndPasswordValid
        /// </summary>
        internal static bool IsProvNameAndPasswordValid(string un, string pw)
        {
            // Returns true when the procedure's first column is zero, the same zero-means-success
            // convention as ArePracticePasswordsEnabled. A null user name or password is sent as
            // an empty string, and no row or an error gives false.
            bool ret = false;
            // connecting to the database
            OdbcConnection objConn = new OdbcConnection();
            OdbcCommand cmd = new OdbcCommand();


            ConnectToDB(ref objConn, ref cmd);

            try
            {
                cmd.CommandText = "call admin.p_sp_validatedtxunpw(?,?)";
                cmd.Parameters.AddWithValue("@un", un ?? string.Empty);
                cmd.Parameters.AddWithValue("@pw", pw ?? string.Empty);
                OdbcDataReader res = cmd.ExecuteReader();
                if (res.Read())
                {
                    ret = !Convert.ToBoolean(res.GetInt16(0));
                    res.Close();
                }

            }
            catch (Exception e)
            {
                LogFile.WriteToLogFile(string.Format("Data Access Form (Authorize Provider and Password) - {0}", e.Message));
                ret = false;
                objConn.Close();
                objConn.Dispose();
            }
            objConn.Close();
            objConn.Dispose();
            return ret;
        }

        /// <summary>
        /// Builds the connection string from the server name, the database name and the login in
        /// appSettings, binds cmd to conn and opens it. Each failure is logged and the method
        /// returns without throwing, so callers see the problem only when their later ExecuteReader
        /// fails inside their own catch.
        /// </summary>
        internal static void ConnectToDB(ref OdbcConnection conn, ref OdbcCommand cmd)
        {
            string servername = GetServerMachine();
            string dbname = GetCurrentDB(); // new way of getting the type of DB you need to connect to
            // The database name comes from the last folder of the install path; the server name
            // comes from the registry and may be empty; the login from the settings (App.config).
            conn.ConnectionString = "UID=" + ConfigurationManager.AppSettings["DbUserName"] + ";PWD=" + ConfigurationManager.AppSettings["DbPassword"] + ";Database=" + dbname + ";host=" + servername + ";DSN=c-treeACE ODBC Driver;port=6597";
            try
            {
                cmd.CommandType = System.Data.CommandType.Text;
            }
            catch (Exception e)
            {
                cmd.Transaction = null;
                LogFile.WriteToLogFile(string.Format("Error! Connect to DB failed: {0}", e.Message));
                return;
            }
            try
            {
                cmd.Connection = conn;
            }
            catch (Exception e)
            {
                cmd.Transaction = null;
                LogFile.WriteToLogFile(string.Format("Error! Connect to DB failed: {0}", e.Message));
                return;
            }
            cmd.Transaction = null; // no transactions in code as that was all for c-tree and SQL there is an overlap so default to null
            try
            {
                // The open comes last, after the command is bound, so a failed open still leaves
                // cmd attached to conn.
                conn.Open();
            }
            catch (Exception e)
            {
                LogFile.WriteToLogFile(string.Format("Error! Connect to DB failed: {0}", e.Message));
                return;
            }
        }

        /// <summary>
        /// Returns the registry server name, or an empty string when it is unset or the lookup
        /// fails, in which case the connection string carries an empty host.
        /// </summary>
        internal static string GetServerMachine()
        {
            try
            {
                return GetAppSettingsString(PELNERO_SUBKEYPATH, "General", "ServerMachineName", "");
            }
            catch (Exception exc)
            {
                LogFile.WriteToLogFile(string.Format("Error! GetServerMachine failed - {0}", exc.Message));
            }
            return "";
        }

        /// <summary>
        /// GetCurrentDB - this is how we can determine the connection string based on whether we are using c-tree or SQL
        /// </summary>
        /// <returns></returns>
        internal static string GetCurrentDB()
        {
            // Each path is appended to a hive object, whose ToString gives a name such as
            // HKEY_CURRENT_USER, forming the full key name that Registry.GetValue expects.
            string strRegistryHKCU = @"\Software\Pelnero Dental Systems, Inc.\Pelnero\General";
            string strRegistryHKCUWow6432Node = @"\Software\Wow6432Node\Pelnero Dental Systems, Inc.\Pelnero\General";

            object dbPath = Registry.GetValue(Registry.CurrentUser + strRegistryHKCU, "Path", null);
            // The do-while(false) serves as a block that can be left early. Path is taken from the
            // first place that has it: current user, current user Wow6432Node, local machine, then
            // local machine Wow6432Node. The last folder of the found path becomes the database
            // name; for example, C:\Apps\Data\ is trimmed, split on backslashes and gives Data.
            do
            {
                if (dbPath != null)
                    break;

                dbPath = Registry.GetValue(Registry.CurrentUser + strRegistryHKCUWow6432Node, "Path", null);

                if (dbPath != null)
                    break;

                dbPath = Registry.GetValue(Registry.LocalMachine + strRegistryHKCU, "Path", null);

                if (dbPath != null)
                    break;

                dbPath = Registry.GetValue(Registry.LocalMachine + strRegistryHKCUWow6432Node, "Path", null);
                
            } while (false);
            // user is to install software for them to be here...
            if (null == dbPath)
            {
                // With no Path value in any of the four places, a fixed database name is used.
                return @"PelneroSQL";
            }
            else
            {
                // strip the trailing slash
                string returnPath = dbPath.ToString().TrimEnd('\\');
                // split by slash
                string[] paths = returnPath.Split('\\');

                // return the right folder name
                return paths[paths.Length - 1];
                
            }
        }
    }
}
