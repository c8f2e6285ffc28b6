using PridaNor.Helpers;
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace DrameTia.Tests
{
    [Collection("service")]
    public class DolphinStartTests
    {
        /// <summary>
        /// DrameTia.exe with a Dolphin office schedules the full sync until the initial sync is done,
        /// then the incremental jobs (SQL Server can't run here, so the jobs stop at the connection).
        /// </summary>
        [Theory]
        [InlineData("false", "MethodName: InitialSync")]
        [InlineData("true", "MethodName: UpdatesForServer")]
        public void TheStartSchedulesTheDolphinJobs(string initialSyncCompleted, string scheduled)
        {
            using (var folder = new ServiceFolder("[Clinic-1]\nSoftwareName=Dolphin\nAPIToken=token-1\nDbHostname=127.0.0.1\n"))
            {
                RegistryUtils.SetValue("Clinic-1", "InitialSyncCompleted", initialSyncCompleted);
                RegistryUtils.SetValue("Clinic-1", "LastFullUpdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                string output = "";
                using (Process service = folder.StartService(true))
                {
                    service.OutputDataReceived += (sender, e) => { lock (folder) output += e.Data + "\n"; };
                    service.BeginOutputReadLine();
                    for (int i = 0; i < 60 && !output.Contains("DrameTia.Jobs.Dolphin, " + scheduled); i++) Thread.Sleep(500);
                    service.Kill();
                }
                Assert.Contains("DrameTia.Jobs.Dolphin, " + scheduled, output);
            }
        }
    }
}
