using Microsoft.Win32;
using System;

namespace PridaNor.Helpers
{
    /// <summary>
    /// The product's settings under HKEY_LOCAL_MACHINE\SOFTWARE\GarleVan\{section}.
    /// </summary>
    public static class RegistryUtils
    {
        public const string RootKey = @"SOFTWARE\GarleVan\";

        /// <summary>
        /// Returns the value as text, or an empty string when it or its section is missing.
        /// </summary>
        public static string GetValue(string section, string key, string Logname = "PridaNor.log")
        {
            try
            {
                using (RegistryKey sectionKey = Registry.LocalMachine.OpenSubKey(RootKey + section))
                {
                    return sectionKey?.GetValue(key)?.ToString() ?? "";
                }
            }
            catch (Exception ex)
            {
                // Log.WriteLine reads the registry itself, so the failure goes to the console only.
                Console.WriteLine("RegistryUtils.GetValue " + section + "\\" + key + ": " + ex.Message);
                return "";
            }
        }

        public static void SetValue(string section, string key, string value, bool LogChange = false, string Logname = "PridaNor.log")
        {
            using (RegistryKey sectionKey = Registry.LocalMachine.CreateSubKey(RootKey + section))
            {
                sectionKey.SetValue(key, value ?? "");
            }
            if (LogChange)
            {
                Log.WriteLine("Registry " + section + "\\" + key + " set to " + value, false, 5, Logname);
            }
        }
    }
}
