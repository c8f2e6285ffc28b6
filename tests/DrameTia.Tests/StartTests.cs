using System.Diagnostics;
using System.Threading;
using Xunit;

namespace DrameTia.Tests
{
    [Collection("service")]
    public class StartTests
    {

        /// <summary>
        /// DrameTia.exe started on a new machine (a registry that holds nothing yet) in an install folder
        /// whose settings name an office of one kind (on the stand-ins of stubs/): its schedule runs that
        /// kind's initial sync, which posts the patients (PracticeWorks: as the stand-in can't run its
        /// patients query, the incremental run's patient list, which follows the initial sync's end).
        /// </summary>
        [Theory]
        [InlineData(Offices.OpenDental, "/api/opendental/patients")]
        [InlineData(Offices.Pelnero, "/api/pelnero/patients")]
        [InlineData(Offices.Eaglesoft, "/api/practicemanagement/patients")]
        [InlineData(Offices.PracticeWorks, "/api/practicemanagement/sync/patients")]
        [InlineData(Offices.EzDental, "/api/practicemanagement/patients")]
        [InlineData(Offices.G4, "/api/practicemanagement/patients")]
        public void TheServiceStartsAndItsScheduleSyncsTheOffice(string office, string patients)
        {
            using (var folder = new ServiceFolder("[Clinic-1]\nAPIToken=token-1\nRawDataPath=" + Offices.PracticeFiles + "\n" + office + "\n"))
            {
                using (Process service = folder.StartService(freshRegistry: true))
                {
                    for (int i = 0; i < 360 && folder.Received(patients).Length == 0; i++) Thread.Sleep(500);
                    bool running = !service.HasExited;
                    if (running) service.Kill();
                    Assert.True(running);
                }
                Assert.NotEmpty(folder.Received(patients));
            }
        }
    }
}
