using System;
using System.ServiceProcess;

namespace PridaNor.ProcessManagement
{
    public static class CreateServices
    {
        /// <summary>
        /// Makes sure the named service is enabled and running.
        /// </summary>
        public static void CheckService(string serviceName, string Reason = "", string Logname = "PridaNor.log")
        {
            try
            {
                if (ServiceHelper.IsServiceDisabled(serviceName))
                {
                    Log.WriteLine("Enabling service " + serviceName + " for: " + Reason, false, 5, Logname);
                    ServiceHelper.EnableService(serviceName);
                }
                using (ServiceController service = new ServiceController(serviceName))
                {
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        Log.WriteLine("Starting service " + serviceName + " for: " + Reason, false, 5, Logname);
                        service.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Error checking service " + serviceName + " for: " + Reason + " - " + ex.Message, true, 3, Logname);
            }
        }
    }
}
