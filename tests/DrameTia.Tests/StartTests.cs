using PridaNor.Helpers;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace DrameTia.Tests
{
    [Collection("service")]
    public class StartTests
    {

        /// <summary>
        /// DrameTia.exe started in an install folder whose settings name an office of one kind (on the
        /// stand-ins of stubs/): its schedule runs that kind's initial sync, which posts the patients
        /// (PracticeWorks: the providers, as the stand-in can't run its patients query).
        /// </summary>
        [Theory]
        [InlineData("SoftwareName=OpenDental\nPMSVersion=21.3.40\nDbHostname=127.0.0.1\nDbName=opendental\nDbUserName=opendental\nDbPort=3306", "/api/opendental/patients")]
        [InlineData("SoftwareName=Pelnero\nPMSVersion=50\nDbHostname=127.0.0.1\nDbName=PelneroSQL\nDbUserName=ddpuser\nDbPassword=YOUR_DB_PASSWORD\nDbPort=6597", "/api/pelnero/patients")]
        [InlineData("SoftwareName=Eaglesoft\nDbName=eaglesoft\nDbUserName=eaglesoft\nDbPassword=/+ZAsIyRmohDgaU+zLTNTjt/yNqMFsYGysrniK88Tg5TN6J2i+kxFseYyBbTIG16m54RHDqdKdkQRLNpd5HBmQ==", "/api/practicemanagement/patients")]
        [InlineData("SoftwareName=PracticeWorks\nDbHostname=127.0.0.1", "/api/practicemanagement/providers")]
        [InlineData("SoftwareName=EzDental\nRawDataPath={files}", "/api/practicemanagement/patients")]
        [InlineData("SoftwareName=Pelnero\nPMSVersion=40\nRawDataPath={files}", "/api/practicemanagement/patients")]
        public void TheServiceStartsAndItsScheduleSyncsTheOffice(string office, string patients)
        {
            string files = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/PracticeFiles"));
            using (var folder = new ServiceFolder("[Clinic-1]\nAPIToken=token-1\n" + office.Replace("{files}", files) + "\n"))
            {
                RegistryUtils.SetValue("Clinic-1", "InitialSyncCompleted", "false");
                RegistryUtils.SetValue("Clinic-1", "LastFullUpdate", "");
                using (Process service = folder.StartService())
                {
                    for (int i = 0; i < 120 && folder.Received(patients).Length == 0; i++) Thread.Sleep(500);
                    bool running = !service.HasExited;
                    if (running) service.Kill();
                    Assert.True(running);
                }
                Assert.NotEmpty(folder.Received(patients));
            }
        }
    }
}
