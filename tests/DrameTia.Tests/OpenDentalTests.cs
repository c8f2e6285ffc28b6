using DrameTia.Helpers;
using DrameTia.Settings;
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace DrameTia.Tests
{
    /// <summary>OpenDental jobs against the practice database's stand-in (stubs/OpenDentalDB/start.sh).</summary>
    [Collection("service")]
    public class OpenDentalTests
    {
        private const string Office = "[Clinic-1]\nSoftwareName=OpenDental\nAPIToken=token-1\nDbHostname=127.0.0.1\nDbName=opendental\nDbUserName=opendental\nDbPort=3306\n";

        private static bool Run(string methods)
        {
            string tasks = string.Join(",", methods.Split(' ').Select(m => "{\"Class\":\"" + m.Split('.')[0] + "\",\"Method\":\"" + m.Split('.')[1] + "\",\"InitialSync\":1}"));
            return General.RunTaskFromJson("[{\"NameSpace\":\"DrameTia.Database.OpenDental\",\"Tasks\":[" + tasks + "]}]", Settings.Office.GetOffice(1));
        }

        [Fact]
        public void ProvidersLocationsAndDefinitionsGoToTheServer()
        {
            using (var folder = new ServiceFolder(Office))
            {
                Config.ShortWait = 10;
                Assert.True(Run("Providers.GetProviders Locations.GetLocations Definitions.GetDefinitions"));

                JArray providers = (JArray)JObject.Parse(folder.Received("/api/opendental/providers").Single())["data"];
                Assert.Equal(new[] { "Smith", "Jones" }, providers.Select(p => (string)p["last_name"]));
                Assert.Equal("008000", (string)providers[0]["color"]);
                JArray locations = (JArray)JObject.Parse(folder.Received("/api/opendental/locations").Single())["data"];
                Assert.Equal(new[] { "Op 1", "Hygiene" }, locations.Select(l => (string)l["title"]));
                JArray statuses = (JArray)JObject.Parse(folder.Received("/api/opendental/appointment_statuses").Single())["data"];
                Assert.Equal(new[] { "Confirmed", "Left message", "New patient" }, statuses.Select(s => (string)s["title"]));
                Assert.Equal("5", (string)statuses[2]["category"]);
            }
        }

        [Fact]
        public void ADatabaseThatRefusesTheConnectionFailsTheJob()
        {
            using (var folder = new ServiceFolder(Office.Replace("DbPort=3306", "DbPort=3399")))
            {
                Config.ShortWait = 10;
                Config.LongWait = 10;
                Assert.False(Run("Providers.GetProviders"));
                Assert.Empty(folder.Received("/api/opendental/providers"));
            }
        }
    }
}
