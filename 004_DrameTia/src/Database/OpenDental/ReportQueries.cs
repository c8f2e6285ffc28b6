/*
 * Extracts an embedded SQLite query database from the entry assembly's resources into the temp
 * folder and stores its path in Config.ODQueriesPath. The resource is copied into memory in 16 KB
 * chunks and then written to the file. UnzipFile checks for the archive and prepares the target
 * folder, logging any failure instead of throwing.
 */
using System;
using System.IO;
using System.Reflection;

namespace DrameTia.Database.OpenDental
{
    class ReportQueries
    {
        public static void LoadQueries()
        {

            Stream stream = null;

            Assembly asm1 = Assembly.GetEntryAssembly();
            string[] str1 = asm1.GetManifestResourceNames();
            try
            {
                stream = Assembly.GetEntryAssembly().GetManifestResourceStream("DrameTia.Resources.OpenDental_Queries.sqlite");
            }
            catch(Exception ex)
            {
                Program.WriteLine("Error getting OpenDental_Queries.sqlite from Resources. Error: " + ex.Message);
            }

            MemoryStream m2 = new MemoryStream();
            CopyStream(stream, m2);

            // FileMode.Create truncates an existing DB.sqlite, so each call replaces the previous
            // copy.
            Config.ODQueriesPath = Path.GetTempPath()+@"\DB.sqlite";
            using (FileStream file = new FileStream(Config.ODQueriesPath, FileMode.Create, FileAccess.Write))
                m2.WriteTo(file);
        }
        
        /// <summary>
        /// A missing archive raises an exception that is caught at once, so callers only see a log
        /// line at level 5.
        /// </summary>
        public static void UnzipFile(string zipPath, string folderPath)
        {
            try {
                if(!File.Exists(zipPath))
                {
                    throw new FileNotFoundException();
                }

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
            }
            catch (Exception ex)
            {
                Program.WriteLine("Error with UnzipFile(). Error: " + ex.Message, true, 5);
            }
        }
        /// <summary>
        /// Loops until Read returns 0. Each write uses the count actually read, so a short final
        /// read of 5000 bytes into the 16384-byte buffer writes just those 5000 bytes.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[16 * 1024]; // Fairly arbitrary size
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
