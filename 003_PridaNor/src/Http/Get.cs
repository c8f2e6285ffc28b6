/*
 * Downloads a named file from the server's /files/ path into the local folder BasicInfo.RDPath,
 * keeping the previous copy as a .bak file. An empty name, or one that IsInsideFolder finds
 * resolves outside that folder, is logged and skipped. Only one backup is kept, because an older
 * .bak is deleted before the current file is renamed.
 */
using System;
using System.IO;
using System.Net;


namespace PridaNor.Http
{
    public static class Get
    {
        public static void File(string url, string Logname = "PridaNor.log")
        {
            if (String.IsNullOrEmpty(url))
            {
                Log.WriteLine("File Download was requested, but filename not supplied", true, 5, Logname);
                return;
            }

            // The name is appended straight onto RDPath, so RDPath is expected to end with a
            // directory separator.
            if (!IsInsideFolder(BasicInfo.RDPath, url))
            {
                Log.WriteLine("File Download was requested, but filename is outside the download folder: " + url, true, 5, Logname);
                return;
            }

            //Deleting a file with extension .bak if already there
            if (System.IO.File.Exists(BasicInfo.RDPath + url + ".bak"))
                {
                    System.IO.File.Delete(BasicInfo.RDPath + url + ".bak");
                }
            //Renaming a file with extension .bak
            if (System.IO.File.Exists(BasicInfo.RDPath + url))
            {
                System.IO.File.Move(BasicInfo.RDPath + url, BasicInfo.RDPath + url + ".bak");
            }
            //Download a file with only its name
            WebClient w = new WebClient();
            Log.WriteLine("Time:  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false, 5, Logname);
            Log.WriteLine("Downloading " + BasicInfo.ServerUrl + "/files/" + url, false, 5, Logname);
            w.DownloadFile(BasicInfo.ServerUrl + "/files/" + url, BasicInfo.RDPath + url);
            
        }

        private static bool IsInsideFolder(string basePath, string name)
        {
            try
            {
                // Appending "_" and taking the directory name yields the folder itself. For
                // example, "C:\data\" becomes "C:\data\_", then "C:\data", and the next line
                // restores it to "C:\data\".
                string root = Path.GetDirectoryName(Path.GetFullPath(basePath + "_"));
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(basePath + name);
                // A name of "..\x.txt" resolves to "C:\x.txt", which fails the prefix test. The
                // length test rejects a name that resolves to the folder itself.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
            }
            catch (Exception)
            {
                // Invalid characters or any other path error count as outside the folder.
                return false;
            }
        }
    }
}
