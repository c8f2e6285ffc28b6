/*
 * Loads two named tables through the ETL parser into SQLite, then imports every .dbf file in the
 * data folder into SQLite under the file's base name. The Config program name and raw data path
 * are assigned before any table definitions are loaded or tables parsed. For each .dbf file it
 * also builds a JSON layout from the file header and field descriptors, giving header length,
 * record length and each field's position, width and mapped data type. An error on one file is
 * logged, and the loop moves on to the next file.
 */
using Newtonsoft.Json.Linq;
using PridaNor.Helpers;
using System;
using System.Data;
using System.IO;
using System.Text;
using SystemTrayApp.Database.ParseFile;

namespace SystemTrayApp.Database.Export
{
    internal class PBSEndo
    {
        public static void ExportDB(Boolean individualFiles = false)
        {
            Config.program_name = "pbs";
            string[] TableNames = new string[]{ "Account", "Sched"};
            Config.RawDataPath = @"K:\Practice Management Files\Data Files\PBS ENDO DBF Files 5-17-2024";

            Definitions.LoadTableDefinitions();
            {

                // The first pass covers only the listed tables, each parsed by ETL and stored
                // under its own table name.
                foreach (string tbl in TableNames)
                {
                    Program.WriteLine($"Processing: '{tbl}'", true, 1);
                    DataTable parsedData = ETL.ParseTable(tbl);
                    int OfficeId = Convert.ToInt32(RegistryUtils.GetValue("API", "OfficeID", "PridaNor.log"));
                    SQLiteStorage.ImportDataToSQLiteDatabase(tbl, parsedData, false, false);
                }

                foreach (var filepath in Directory.GetFiles(@"K:\Practice Management Files\Data Files\PBS ENDO DBF Files 5-17-2024", "*.dbf"))
                {
                    // The layout starts with the file name and zeroed Offset and LineLength, which
                    // are filled in from the DBF header below.
                    dynamic json = JObject.Parse($@"{{
                      ""file"": ""{Path.GetFileNameWithoutExtension(filepath)}.dbf"",
                      ""Offset"": 0,
                      ""LineLength"": 0}}");
                    json.Add("data", new JArray());

                    try
                    {
                        // Encoding.Default decodes text fields with the platform's default
                        // encoding.
                        DBFReader reader = new DBFReader(filepath, Encoding.Default);
                        // This inner try lets a failure while building the layout be logged
                        // without stopping the table read and import that follow.
                        try
                        {
                            // In DBF files the header length is the byte count before the first
                            // record, and the record length is the byte size of each row.
                            json.Offset = reader.header.HeaderLength;
                            json.LineLength = reader.header.RecordLength;

                            int ctr = 0;
                            foreach (DBFReader.DBFFieldDescriptor a in reader.fields)
                            {
                                string dtype = "";
                                // C (character) and M (memo) both map to String, and N and F keep
                                // their numbers as strings. Any other type code leaves DataType
                                // empty. For example, a type N field of width 8 at address 1 gives
                                // StartingPosition 1, ColumnWidth 8 and DataType StringInt.
                                if (a.FieldType == 'C')
                                    dtype = "String";
                                else if (a.FieldType == 'D')
                                    dtype = "DBFDate";
                                else if (a.FieldType == 'T')
                                    dtype = "DBFTime";
                                else if (a.FieldType == 'L')
                                    dtype = "Bool";
                                else if (a.FieldType == 'M')
                                    dtype = "String";
                                else if (a.FieldType == 'N')
                                    dtype = "StringInt";
                                else if (a.FieldType == 'F')
                                    dtype = "StringFloat";
                                var thisColumn = JObject.Parse(
                                    $@"{{
                                      ""Column"": ""{a.FieldName}"",
                                      ""StartingPosition"": {a.Address.ToString()},
                                      ""ColumnWidth"": {a.FieldLength.ToString()},
                                      ""DataType"": ""{dtype}""
                                    }}");

                                json.data.Add(thisColumn);
                                ctr++;
                            }
                        }
                        catch (Exception e)
                        {
                            Program.WriteLine("Error PBSEndo ExportConf on file: " + Path.GetFileNameWithoutExtension(filepath) + "\nError: " + e.Message, true, 8);
                        }

                        // The read and import run even if the layout step failed. A failure here
                        // goes to the outer catch, so this file is not imported.
                        DataTable table = reader.ReadToDataTable();
                        SQLiteStorage.ImportDataToSQLiteDatabase(Path.GetFileNameWithoutExtension(filepath), table, false, false);
                    }
                    catch (Exception ex)
                    {
                        Program.WriteLine("Error PBSEndo ExportDB on file: " + Path.GetFileNameWithoutExtension(filepath) + "\nError: " + ex.Message, true, 8);
                    }
                }
            }
        }
    }
}
