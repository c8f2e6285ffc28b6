using PridaNor.Helpers;
using System;
using System.Diagnostics;
using System.IO;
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
                foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                {
                    if (!File.Exists(folder.Path + Path.GetFileName(file))) File.Copy(file, folder.Path + Path.GetFileName(file));
                }
                RegistryUtils.SetValue("Clinic-1", "InitialSyncCompleted", initialSyncCompleted);
                RegistryUtils.SetValue("Clinic-1", "LastFullUpdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                string output = "";
                using (Process service = Process.Start(new ProcessStartInfo("mono", "DrameTia.exe") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = folder.Path }))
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
