using PridaNor.Helpers;
using System;

namespace PridaNor
{
    public static class BasicInfo
    {
        /// <summary>
        /// The install folder, ending in a separator: the programs and their logs sit there.
        /// </summary>
        public static string RDPath = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The sync server's address; the registry's Settings ServerUrl points it elsewhere.
        /// </summary>
        public static string ServerUrl
        {
            get
            {
                string url = RegistryUtils.GetValue("Settings", "ServerUrl");
                return url.Length > 0 ? url.TrimEnd('/') : "https://www.garlevan.example";
            }
        }
    }
}
