/*
 * Loads per-table JSON definitions bundled as zip resources in the assembly and publishes them as
 * ConfigData.TableDefinitions. LoadTableDefinitions picks a resource by the office's software name
 * and version, copies it into a MemoryStream with CopyStream, reads each entry fully, and wraps
 * the parsed object in a TableInfo named after its "file" value. Each TableInfo goes into the
 * array as a serialized JSON string rather than as a nested object. ExtractZip separately writes
 * an embedded zip to the TEMP folder and extracts it there, first calling UnzipFile to check the
 * file and create the target folder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrameTia.Settings;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace DrameTia.Database.ParseFile
{
    public class TableDefinition
    {
        public TableInfo TableInfo { get; set; }
    }

    /// <summary>
    /// Pairs a lowercased table name with the full JSON definition it was read from.
    /// </summary>
    public class TableInfo
    {
        public string TableName { get; set; }
        public JObject Source { get; set; }
    }

    public static class Definitions
    {
        public static Tuple<Version, int, string> PMSVersion = null;
        /// <summary>
        /// Built from the TEMP variable with a backslash separator, so the path assumes Windows
        /// conventions.
        /// </summary>
        public static string _tempPath = Environment.GetEnvironmentVariable("TEMP") + "\\";

        public static string _zipPath = Environment.GetEnvironmentVariable("TEMP") + "\\json.zip";

        public static void LoadTableDefinitions(Office CurrentOffice)
        {
            Stream zipFile = null;
            try
            {
                // Comparison is lowercased, so "EZDental" and "ezdental" both select the EZ
                // resource.
                if (CurrentOffice.SoftwareName.ToLower() == "ezdental")
                {
                    zipFile = typeof(Definitions).Assembly.GetManifestResourceStream("DrameTia.Resources.EZ.zip");
                }
                else
                {
                    // Pelnero is handled only for version 40.
                    if (CurrentOffice.SoftwareName.ToLower() == "pelnero" && CurrentOffice.PMSVersion == 40)
                    {
                        zipFile = typeof(Definitions).Assembly.GetManifestResourceStream("DrameTia.Resources.json.zip");
                    }
                    else
                    {
                        // Any other software, or Pelnero at a version other than 40, returns here
                        // and leaves ConfigData.TableDefinitions as it was.
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Program.WriteLine("Error getting zip files from Resources. Error: " + e.Message, false, 1);
            }

            // ZipArchive in read mode locates the central directory by seeking, so the resource is
            // copied into a seekable MemoryStream first.
            MemoryStream ms = new MemoryStream();
            CopyStream(zipFile, ms);
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                JArray jsonTables = JArray.Parse("[]");
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using (var entryStream = entry.Open()) //This zip entry is the JSON table of a specific table
                    {
                        // Read may return fewer bytes than asked for, so the loop keeps filling
                        // from offset q until the buffer is full or the stream reports no more
                        // data.
                        byte[] binaryFile = new byte[entry.Length];
                        int q = 0;
                        while (q < binaryFile.Length)
                        {
                            int read = entryStream.Read(binaryFile, q, binaryFile.Length - q);
                            if (read <= 0)
                            {
                                break;
                            }
                            q += read;
                        }
                        try
                        {
                            JObject table = JObject.Parse(Encoding.Default.GetString(binaryFile));
                            // Only the file name counts, since GetFileNameWithoutExtension drops
                            // the directory part; a "file" value of "Patients.DBF" gives
                            // "patients".
                            var tableName = Path.GetFileNameWithoutExtension(CurrentOffice.RawDataPath + "\\" + table["file"]).ToLower();

                            TableInfo tableInfo = new TableInfo {TableName = tableName, Source = table};
                            string tableInfoStr = JsonConvert.SerializeObject(tableInfo);
                            jsonTables.Add(tableInfoStr);
                        }
                        catch (Exception e)
                        {
                            // A bad entry is logged and skipped, so the remaining tables still
                            // load.
                            Program.WriteLine("Error parsing json from zip. Error: " + e.Message, true, 5);
                        }
                    }
                }

                // Replaces the whole array at once rather than merging with earlier definitions.
                ConfigData.TableDefinitions = jsonTables;
                Program.WriteLine("Table Definitions Loaded", true, 1);
            }
        }

        public static void ExtractZip()
        {
            try
            {
                using (Stream zipStream =
                    Assembly.GetExecutingAssembly().GetManifestResourceStream("<Namespace>.Resources.<filename>.zip"))
                {
                    using (FileStream fStream = new FileStream(_zipPath, FileMode.Create))
                    {
                        while (zipStream.Position < zipStream.Length)
                        {
                            byte[] Buffer = new byte[zipStream.Length];
                            zipStream.Read(Buffer, 0, (int) zipStream.Length);
                            fStream.Write(Buffer, 0, (int) zipStream.Length);
                        }
                    }

                    zipStream.Close();
                }

                // UnzipFile only checks that the zip exists and creates the folder; the extraction
                // itself happens on the next line.
                UnzipFile(_zipPath, _tempPath);
                ZipFile.ExtractToDirectory(_zipPath, _tempPath);
            }
            catch (Exception e)
            {
                Program.WriteLine("Error extracting zip. Error: " + e.Message, true, 5);
            }
        }

        public static void UnzipFile(string zipPath, string folderPath)
        {
            try
            {
                if (!File.Exists(zipPath))
                {
                    // Thrown into this method's own catch, so a missing zip is only logged and the
                    // caller continues.
                    throw new FileNotFoundException();
                }

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath); //Create temp directory if it doesn't exist
                }
            }
            catch (Exception e)
            {
                Program.WriteLine("Error with UnzipFile(). Error: " + e.Message, true, 5);
            }
        }

        public static void CopyStream(Stream input, Stream output)
        {
            // Copies in 16 KB chunks until Read returns zero, writing only the bytes actually read
            // each time.
            byte[] buffer = new byte[16*1024];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }
    }
}
