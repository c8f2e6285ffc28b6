using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace PridaNor.Helpers
{
    public static class Upgrade
    {
        /// <summary>
        /// Downloads the installer at the URL into the install folder and starts it; true when it
        /// started (the caller then exits so that it can replace the running program).
        /// </summary>
        public static bool DoUpgrade(string url, string Logname = "PridaNor.log")
        {
            try
            {
                string installer = BasicInfo.RDPath + Path.GetFileName(new Uri(url).AbsolutePath);
                Log.WriteLine("Upgrading from " + url, true, 1, Logname);
                using (var client = new WebClient())
                {
                    client.DownloadFile(url, installer);
                }
                Process.Start(installer);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Upgrade from " + url + " failed: " + ex.Message, true, 1, Logname);
                return false;
            }
        }
    }
}
