using PridaNor.Helpers;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DrameTia.Tests
{
    [Collection("service")]
    public class StartTests
    {
        /// <summary>
        /// DrameTia.exe started in an install folder whose settings name an OpenDental office (the
        /// stand-ins of stubs/): its schedule runs the initial sync, which posts the practice's rows.
        /// </summary>
        [Fact]
        public void TheServiceStartsAndItsScheduleSyncsTheOffice()
        {
            using (var folder = new ServiceFolder("[Clinic-1]\nSoftwareName=OpenDental\nPMSVersion=21.3.40\nAPIToken=token-1\nDbHostname=127.0.0.1\nDbName=opendental\nDbUserName=opendental\nDbPort=3306\n"))
            {
                foreach (string file in Directory.GetFiles(System.AppDomain.CurrentDomain.BaseDirectory))
                {
                    if (!File.Exists(folder.Path + Path.GetFileName(file))) File.Copy(file, folder.Path + Path.GetFileName(file));
                }
                RegistryUtils.SetValue("Clinic-1", "InitialSyncCompleted", "false");
                RegistryUtils.SetValue("Clinic-1", "LastFullUpdate", "");
                using (Process service = Process.Start(new ProcessStartInfo("mono", "DrameTia.exe") { UseShellExecute = false, WorkingDirectory = folder.Path }))
                {
                    for (int i = 0; i < 120 && folder.Received("/api/opendental/patients").Length == 0; i++) Thread.Sleep(500);
                    bool running = !service.HasExited;
                    if (running) service.Kill();
                    Assert.True(running);
                }
                Assert.NotEmpty(folder.Received("/api/opendental/providers"));
                Assert.NotEmpty(folder.Received("/api/opendental/patients"));
            }
        }
    }
}
