/*
 * Samples total processor time over a one-second window and returns it as a percentage.
 */
using System.Diagnostics;
using System.ServiceProcess;
using DrameTia.Database;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;

namespace DrameTia {
    public static class Performance {
        public static float getCPUCounter() {
            PerformanceCounter cpuCounter = new PerformanceCounter() {
                CategoryName = "Processor",
                CounterName = "% Processor Time",
                InstanceName = "_Total"
            };
            // The first NextValue call only sets a baseline, so the pause and second call give the
            // real reading.
            cpuCounter.NextValue();
            System.Threading.Thread.Sleep(1000);
            return cpuCounter.NextValue();
        }
    }
}
