/*
 * Both tests build a Dolphin office from the same configuration and run against a database that
 * does not answer. They read the connection string from the private static DolphinConnection field
 * of Database.Dolphin.DB by reflection to check how the login was built.
 */
using System.Data.SqlClient;
using System.Reflection;
using Xunit;

namespace DrameTia.Tests
{
    /// <summary>Dolphin runs on SQL Server, which can't run here: its jobs are followed up to the connection.</summary>
    [Collection("service")]
    public class DolphinTests
    {
        private const string Office = "[Clinic-1]\nSoftwareName=Dolphin\nAPIToken=token-1\nDbHostname=127.0.0.1\nDbUserName=dolphin\nDbPassword=plain-secret\n";

        private static string ConnectionString()
        {
            // GetField returns null if the field is absent, which would show up here as a
            // NullReferenceException.
            var connection = (SqlConnection)typeof(Database.Dolphin.DB).GetField("DolphinConnection", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return connection.ConnectionString;
        }

        [Fact]
        public void AnUnreachableDolphinDatabaseIsLoggedAndCountedAndTheJobGoesOn()
        {
            using (var folder = new ServiceFolder(Office))
            {
                Config.ShortWait = Config.LongWait = 10;
                new Jobs.Dolphin.UpdatesForServer().Execute(null).Wait();
                Assert.True(Config.ErrorCount > 0);
                Assert.False(Config.TaskInProgress);
                Assert.Empty(folder.Received("/api/practicemanagement/patients"));
                // Without DolphinRemoteDB, the string is expected to use integrated login on the
                // DolphinPlatform database.
                Assert.Contains("Trusted_Connection=True", ConnectionString());
                Assert.Contains("Database=DolphinPlatform", ConnectionString());
            }
        }

        [Fact]
        public void ARemoteDolphinDatabaseIsReachedWithTheOfficesLogin()
        {
            using (new ServiceFolder(Office, "DolphinRemoteDB=true"))
            {
                Config.ShortWait = Config.LongWait = 10;
                // ExecuteQuery is expected to return the string Error rather than throw when the
                // connection fails.
                Assert.Equal("Error", Database.Dolphin.DB.ExecuteQuery("SELECT 1", 10, "Test", "/api/practicemanagement/test"));
                // With DolphinRemoteDB=true, the office's DbUserName and DbPassword are expected
                // in the string instead of integrated login.
                Assert.Contains("User Id=dolphin", ConnectionString());
                Assert.Contains("Password=plain-secret", ConnectionString());
                Assert.DoesNotContain("Trusted_Connection", ConnectionString());
            }
        }
    }
}
