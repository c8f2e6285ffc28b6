using Microsoft.VisualBasic.Devices;

namespace PridaNor.ConfigFileManagement
{
    public static class PerformanceInfo
    {
        private const ulong MiB = 1024 * 1024;

        public static long GetTotalMemoryInMiB()
        {
            return (long)(new ComputerInfo().TotalPhysicalMemory / MiB);
        }

        public static long GetPhysicalAvailableMemoryInMiB()
        {
            return (long)(new ComputerInfo().AvailablePhysicalMemory / MiB);
        }
    }
}
