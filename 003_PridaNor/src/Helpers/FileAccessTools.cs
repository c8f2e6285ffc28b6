using System;
using System.Management;

namespace PridaNor.Helpers
{
    public static class FileAccessTools
    {
        /// <summary>
        /// The network share a mapped drive ("Z:") stands for, e.g. \\server\data, or an empty
        /// string for a local drive or where it can't be told.
        /// </summary>
        public static string GetNetworkShareForDrive(string driveLetter)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProviderName FROM Win32_LogicalDisk WHERE DeviceID = '" + driveLetter.Replace("'", "") + "'"))
                {
                    foreach (ManagementObject disk in searcher.Get())
                    {
                        return disk["ProviderName"]?.ToString() ?? "";
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
    }
}
