using System;
using System.Net.NetworkInformation;

namespace PridaNor.Helpers
{
    public static class General
    {
        public static bool PingHost(string host)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    return ping.Send(host, 3000).Status == IPStatus.Success;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
