/*
 * Reads and changes the start mode of a Windows service through WMI's Win32_Service class,
 * addressing each service by an object path built from its escaped name.
 */
using System.Management;
using System.ServiceProcess;

namespace PridaNor.ProcessManagement
{
    public static class ServiceHelper
    {
        public static bool IsServiceDisabled(string serviceName)
        {
            using (var service = new ManagementObject($"Win32_Service.Name='{EscapeWmiValue(serviceName)}'"))
            {
                service.Get();
                // A missing StartMode yields false, as does any mode other than Disabled in any
                // letter case.
                return string.Equals(service["StartMode"]?.ToString(), "Disabled", System.StringComparison.OrdinalIgnoreCase);
            }
        }

        public static void EnableService(string serviceName, bool startAutomatically = true)
        {
            using (var service = new ManagementObject($"Win32_Service.Name='{EscapeWmiValue(serviceName)}'"))
            {
                var inParams = service.GetMethodParameters("ChangeStartMode");
                inParams["StartMode"] = startAutomatically ? "Automatic" : "Manual";
                service.InvokeMethod("ChangeStartMode", inParams, null);
            }
        }

        private static string EscapeWmiValue(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added before a
            // quote is not doubled again.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
