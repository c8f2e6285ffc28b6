/*
 * Handles a file-transfer command by pulling the named file from the server's /files/ path into
 * BasicInfo.RDPath, with the same checks and .bak rotation as the other download commands. The
 * name must be non-empty and must resolve inside that folder, or the request is only logged. The
 * single previous copy survives as name.bak.
 */
using System;
using System.Net;
using System.IO;

namespace PridaNor.ProcessCommands
{

    public static class Upload
    {
        public static void GetFile(string extra, string Logname = "PridaNor.log")
        {
            if (String.IsNullOrEmpty(extra))
            {
                Log.WriteLine("File Download was requested, but filename not supplied", false, 5, Logname);
                return;
            }

            string directoryPath = BasicInfo.RDPath;

            // The check runs before any file is deleted or moved, so a refused name touches
            // nothing on disk.
            if (!IsInsideFolder(directoryPath, extra))
            {
                Log.WriteLine("File Download was requested, but filename is outside the download folder: " + extra, false, 5, Logname);
                return;
            }

            //Deleting a file with extension .bak if already there

            if (File.Exists(directoryPath + extra + ".bak")) File.Delete(directoryPath + extra + ".bak");

            //Renaming a file with extension .bak

            if (File.Exists(directoryPath + extra)) File.Move(directoryPath + extra, directoryPath + extra + ".bak");

            //Download a file with only its name
            WebClient w = new WebClient();
            Log.WriteLine("Time:  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false, 5, Logname);
            Log.WriteLine("Downloading " + BasicInfo.ServerUrl + "/files/" + extra, false, 5, Logname);
            w.DownloadFile(BasicInfo.ServerUrl + "/files/" + extra, directoryPath + extra);
        }

        private static bool IsInsideFolder(string basePath, string name)
        {
            try
            {
                // For example, "D:\rd\" plus "_" gives "D:\rd\_", whose directory is "D:\rd", and
                // a separator is then added back.
                string root = Path.GetDirectoryName(Path.GetFullPath(basePath + "_"));
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(basePath + name);
                // A name such as "..\..\boot.ini" resolves above the root, so StartsWith fails.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
            }
            catch (Exception)
            {
                // Malformed paths throw, and they are reported as outside.
                return false;
            }
        }
    }
}
