/*
 * Holds process-wide read settings as static fields and loads one table's layout, either by
 * matching a name in the TableDefinitions JSON array or from a per-table JSON file. Each
 * successful load sets IncomingFile from Config.RawDataPath plus the layout's file entry, records
 * the table name in FileSelection, keeps the layout serialized in DataLayoutDefinition, and resets
 * wrapValue, offset and limit from its LineLength and Offset. The array-based loader also applies
 * version-specific overrides, using IsPropertyExist to probe the dynamic JSON. Because results
 * land in shared statics, each load overwrites the geometry that other code reads.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;

namespace DrameTia.Database.ParseFile
{
    class ConfigData
    {
        #region Properties

        public static string DebugMode = "true";

        public static string FileSelection = "";
        public static string IncomingFile = "";
        public static int totalRecords = 30;
        public static int skipRecords = 1;
        public static int offset = 200;
        /// <summary>
        /// Evaluated once at type initialization from the fields declared above it, so 200 * 30
        /// gives 6000; both loaders later recompute it from the loaded LineLength.
        /// </summary>
        public static int limit = offset * totalRecords;
        public static bool ForceRaw = false;
        public static bool WindowLoaded = false;
        public static FileStream shortFile = null;
        public static int startingPoint = 0;
        /// <summary>
        /// Starts at 200 because offset is initialized first; the loaders later set it to the
        /// table's LineLength, not its Offset.
        /// </summary>
        public static int wrapValue = offset;
        public static string HexString = "01000100000000";
        public static string ColumnBreakHexString = "01000100000000";
        public static char ColumnSeparator = '\x0000';
        public static char ColumnSeparator2 = '\x00ff';
        public static string DataLayoutDefinition = "";
        public static JArray TableDefinitions = null;

        #endregion Properties

        /// <summary>
        /// Expects TableDefinitions to be assigned, and returns the Source object of the first
        /// definition whose TableName matches LoadTable ignoring case, or null when none matches.
        /// </summary>
        public static dynamic GetConfiguration(string LoadTable)
        {
            dynamic settings = null;

            // An array with no definitions returns null.
            if (TableDefinitions.Count > 0)
            {
                // Works on a reparsed copy, so the overrides written into settings below leave the
                // entries in TableDefinitions unchanged.
                dynamic arrayClone = Newtonsoft.Json.Linq.JArray.Parse(TableDefinitions.ToString());

                for (int i = 0; i < arrayClone.Count; i++)
                {
                    dynamic value = Newtonsoft.Json.JsonConvert.SerializeObject(arrayClone[i]);
                    dynamic definition = JObject.Parse(Newtonsoft.Json.JsonConvert.DeserializeObject(value));

                    if (((string)definition.TableName).ToLower() == LoadTable.ToLower())
                    {
                        settings = definition.Source;
                        break;
                    }
                }

                DataLayoutDefinition = Newtonsoft.Json.JsonConvert.SerializeObject(settings);

                if (DataLayoutDefinition != null && settings != null)
                {
                    IncomingFile = Config.RawDataPath + "\\" + settings.file;
                    FileSelection = LoadTable;

                    limit = settings.LineLength * totalRecords;

                    DataLayoutDefinition = Newtonsoft.Json.JsonConvert.SerializeObject(settings);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

            // When VersionDifferences holds this version, its LineLength and Offset replace the
            // table's, for the returned settings and the static read geometry alike.
            if (IsPropertyExist(settings, "VersionDifferences"))
            {
                // Version keys use underscores, so a version that renders as 2.4 is looked up as
                // 2_4.
                var vers = Config.PMSVersionLong.ToString().Replace(".", "_");

                if (IsPropertyExist(settings.VersionDifferences, vers))
                {
                    settings.LineLength = settings.VersionDifferences[vers].LineLength;
                    settings.Offset = settings.VersionDifferences[vers].Offset;
                    Program.WriteLine("Adapted Table startingPosition", true);
                }
            }
            wrapValue = settings.LineLength;
            offset = settings.Offset;
            // Recomputed after any override, so a LineLength of 120 gives a limit of 3600 with 30
            // records.
            limit = settings.LineLength * totalRecords;

            Program.WriteLine("Table Configuration Data Loaded", true);
            return settings;
        }

        /// <summary>
        /// Checks ExpandoObject and JObject through their key sets and falls back to reflection on
        /// public properties for any other type; for a JObject the key match is case-sensitive.
        /// </summary>
        public static bool IsPropertyExist(dynamic settings, string name)
        {
            Type myType = settings.GetType();

            if (myType == typeof(ExpandoObject))
            {
                return ((IDictionary<string, object>)settings).ContainsKey(name);
            }
            else
            if (myType == typeof(JObject))
            {
                return ((settings as JObject).ContainsKey(name));
            }

            return myType.GetProperty(name) != null;
        }

        public static dynamic GetExternalConfiguration(string LoadTable, string fileName = null)
        {
            dynamic settings = null;

            // The path is relative, so it resolves against the process's current directory, and
            // the table name goes into the file name exactly as given.
            if (File.Exists(@"TableDefinitions\" + LoadTable + ".json"))
            {
                settings = JObject.Parse(File.ReadAllText(@"TableDefinitions\" + LoadTable + ".json"));

                DataLayoutDefinition = Newtonsoft.Json.JsonConvert.SerializeObject(settings);
                IncomingFile = Config.RawDataPath + "\\" + settings.file;
                FileSelection = LoadTable;

                limit = settings.LineLength * totalRecords;

                DataLayoutDefinition = Newtonsoft.Json.JsonConvert.SerializeObject(settings);
            }
            else
            {
                return null;
            }

            // Unlike GetConfiguration, no VersionDifferences override is applied here, so
            // LineLength and Offset come straight from the file.
            wrapValue = settings.LineLength;
            offset = settings.Offset;

            return settings;
        }
    }
}
