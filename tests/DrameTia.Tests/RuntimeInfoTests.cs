/*
 * Checks the runtime-info job and SyncSuccess.Sync against the local sync server. The server's
 * office reply is written as a JSON file and the job runs once. The test then reads back static
 * settings, the registry, Configuration.ini and downloaded files.
 */
using DrameTia.JSONDataSources;
using DrameTia.Jobs;
using DrameTia.Settings;
using PridaNor.Helpers;
using System;
using System.IO;
using Xunit;

namespace DrameTia.Tests
{
    /// <summary>
    /// Static settings and the registry are shared, so this class joins the collection that runs
    /// without parallelism.
    /// </summary>
    [Collection("service")]
    public class RuntimeInfoTests
    {
        [Fact]
        public void GetRuntimeInfoAppliesTheAssignmentAndRunsTheServersCommand()
        {
            using (var folder = new ServiceFolder())
            {
                // This replaces the folder's default office reply; even with an empty host, the
                // assigned server stays at the folder's own URL, as asserted below.
                File.WriteAllText(folder.Path + "server/offices/token-1.json", "{\"data\": {\"host\": \"\", \"server_load\": \"12.5\", \"pagination_limit\": \"250\", " +
                    "\"sync_check\": \"4\", \"sync_interval_read\": \"7\", \"sync_interval_write\": \"6\", \"apird_token\": \"token-2\", \"office_id\": \"77\", " +
                    "\"operating_mode\": \"live\", \"service_command\": \"download\", \"extra\": \"update.txt\", \"last_sync\": {\"patients\": \"2026-12-01 10:00:00\"}}}");
                File.WriteAllText(folder.Path + "server/files/update.txt", "new settings");

                // Wait blocks until the job finishes, so every setting is in place before the
                // assertions.
                new GetRuntimeInfo().Execute(null).Wait();

                Assert.Equal(folder.ServerUrl, SyncSettings.GarleVan.AssignedSyncServer);
                Assert.Equal(12.5f, SyncSettings.GarleVan.SyncServerLoad);
                Assert.Equal(250, SyncSettings.GarleVan.PageSize);
                // sync_check, sync_interval_read and sync_interval_write map, in that order, to
                // the check, read and write frequencies.
                Assert.Equal(new[] { 4, 7, 6 }, new[] { Scheduling.CheckFrequency, Scheduling.ReadFrequency, Scheduling.WriteFrequency });
                Assert.Contains("APIToken = token-2", File.ReadAllText(folder.Path + "Configuration.ini"));
                Assert.Equal("77", RegistryUtils.GetValue("API", "OfficeID"));
                Assert.Equal("77", Office.GetOffice(1).RdOfficeId);
                Assert.Equal("2026-12-01 10:00:00", LastSync.patients);
                // The download command with extra update.txt copies server/files/update.txt into
                // the install folder.
                Assert.Equal("new settings", File.ReadAllText(folder.Path + "update.txt"));
                // These static values outlive the test, so they are overwritten here to keep 250
                // and 12.5 out of later tests.
                SyncSettings.GarleVan.PageSize = 500;
                SyncSettings.GarleVan.SyncServerLoad = 0;
            }
        }

        /// <summary>An updater_url from the server replaces the updater in the install folder with the file there.</summary>
        [Fact]
        public void GetRuntimeInfoDownloadsTheUpdaterTheServerNames()
        {
            using (var folder = new ServiceFolder())
            {
                // The URL names a file that the server serves from server/files.
                File.WriteAllText(folder.Path + "server/offices/token-1.json", "{\"data\": {\"host\": \"\", \"office_id\": \"77\", \"updater_url\": \"" + folder.ServerUrl + "/files/EvviVex.exe\"}}");
                File.WriteAllText(folder.Path + "server/files/EvviVex.exe", "updater build");

                new GetRuntimeInfo().Execute(null).Wait();

                Assert.Equal("updater build", File.ReadAllText(folder.Path + "EvviVex.exe"));
            }
        }

        [Fact]
        public void SyncSuccessMarksTheInitialSyncDoneOnlyWhenRecordsWentOutWithoutErrors()
        {
            using (var folder = new ServiceFolder())
            {
                RegistryUtils.SetValue("Clinic-1", "InitialSyncCompleted", "false");
                string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // With 30 records and 2 in the fourth argument, the flag stays false; the call
                // with 0 there sets it.
                Assert.True(SyncSuccess.Sync("InitialSync, RecordsSent: 30", time, 30, 2, 1));
                Assert.Equal("false", RegistryUtils.GetValue("Clinic-1", "InitialSyncCompleted"));

                Assert.True(SyncSuccess.Sync("InitialSync, RecordsSent: 30", time, 30, 0, 1));
                Assert.Equal("true", RegistryUtils.GetValue("Clinic-1", "InitialSyncCompleted"));
                Assert.Contains("InitialSyncCompleted = true", File.ReadAllText(folder.Path + "Configuration.ini"));
                // LastFullUpdate is the given time minus 7 minutes, so 10:00:00 gives 09:53:00.
                Assert.Equal(DateTime.Parse(time).AddMinutes(-7).ToString("yyyy-MM-dd HH:mm:ss"), Scheduling.LastFullUpdate);
            }
        }
    }
}
