/*
 * Tests the DrameTia service's configuration loading, paged table upload with its counters, the
 * server's assignment, update and message calls, the JSON task runner and SQLite storage. Each
 * test works inside a ServiceFolder, which is given the ini text or sync options and disposed at
 * the end; its Received lists what the server stored for a path. The "service" collection runs
 * these tests one after another with CheckForRestartTests, since they all share the static Config.
 */
using DrameTia.Database;
using DrameTia.Database.ParseFile;
using DrameTia.Helpers;
using DrameTia.JSONDataSources;
using DrameTia.Settings;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace DrameTia.Tests
{
    [Collection("service")]
    public class CoreTests
    {
        [Fact]
        public void ConfigurationIniGivesTheOfficesAndADisabledClinicStaysOff()
        {
            // APIToken becomes the office's BearerToken, and Clinic-2 is kept as an office even
            // though it is disabled.
            using (new ServiceFolder("[Clinic-1]\nSoftwareName=OpenDental\nAPIToken=token-1\nDbName=od\n[Clinic-2]\nClinicEnabled=false\nSoftwareName=OpenDental\n"))
            {
                Office first = Office.GetOffice(1);
                Assert.Equal(new[] { 1, 2 }, Config.Offices.Select(o => o.id));
                Assert.Equal("od", first.DbName);
                Assert.Equal("token-1", first.BearerToken);
                Assert.Equal("false", Office.GetOffice(2).ClinicEnabled);
                Assert.False(Config.MultiClinic);
                Assert.Equal("OpenDental", Config.program_name);
                Assert.Null(Office.GetOffice(3));

                // Reloading must keep the same Office object, so run state such as this list
                // survives GetConfig.
                first.MissingPatientIds.Add("5");
                Config.GetConfig();
                Assert.Same(first, Office.GetOffice(1));
            }
        }

        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void ATableGoesOutInPagesWithItsMetaAndIsCounted(string compressed)
        {
            using (var folder = new ServiceFolder(syncOptions: "PostCompressed=" + compressed))
            {
                // Five rows with 2 per page give pages of 2, 2 and 1, so the page marked "3 out of
                // 3" starts with p4. The table name carries the theory value, so the two runs
                // don't share a table.
                string result = DatabaseTools.GenericReader(null, 2, "/api/opendental/patients", 0, rawData: Rows(5), tableName: "Patients" + compressed);

                string[] pages = folder.Received("/api/opendental/patients");
                Assert.Equal("Success", result);
                Assert.Equal(3, pages.Length);
                JObject last = pages.Select(JObject.Parse).Single(page => (string)page["meta"]["Page"] == "3 out of 3");
                Assert.Equal("p4", (string)last["data"][0]["name"]);
                Assert.Equal(5, (int)last["meta"]["TotalRecords"]);
                Assert.Equal(compressed, (string)last["meta"]["PostingCompressed"]);
                Assert.Equal(5, Config.RecordsSent);
                Assert.Equal(0, Config.RecordsSentErrors);

                // The same rows sent again still report Success, yet nothing new reaches the
                // server: there are still 3 pages.
                Assert.Equal("Success", DatabaseTools.GenericReader(null, 2, "/api/opendental/patients", 0, rawData: Rows(5), tableName: "Patients" + compressed));
                Assert.Equal(3, folder.Received("/api/opendental/patients").Length);
            }
        }

        [Fact]
        public void ARefusedPageIsCountedAsAnError()
        {
            using (var folder = new ServiceFolder())
            {
                // The server answers 500 for any POST whose last path part names a file under
                // refused.
                File.WriteAllText(folder.Path + "server/refused/appointments", "");
                Config.MediumWait = 1;
                // A single page of 3 rows fails: all 3 rows count as send errors, and ErrorCount
                // rises by one.
                Assert.Equal("Error", DatabaseTools.GenericReader(null, 10, "/api/opendental/appointments", 0, rawData: Rows(3), tableName: "Appointments"));
                Assert.Equal(0, Config.RecordsSent);
                Assert.Equal(3, Config.RecordsSentErrors);
                Assert.Equal(1, Config.ErrorCount);
            }
        }

        [Fact]
        public void TheServerTellsTheOfficeItsAssignmentUpdatesAndMessages()
        {
            using (var folder = new ServiceFolder())
            {
                // Queued files are named by the office's bearer token. The server deletes each one
                // once read, so the second GetUpdates is empty.
                File.WriteAllText(folder.Path + "server/updates/token-1.json", "{\"data\":[{\"appointment\":\"12\"}]}");
                File.WriteAllText(folder.Path + "server/messages/token-1.json", "{\"data\":[{\"Message\":\"hello\"}]}");

                HttpRequestService.RootObject assignment = HttpRequestService.GetAssignedWrite(Office.GetOffice(1));
                Assert.Equal(folder.ServerUrl, assignment.data.host);
                Assert.Equal("2", assignment.data.pagination_limit);
                Assert.Equal("12", (string)HttpRequestService.GetUpdates(Office.GetOffice(1))[0]["appointment"]);
                Assert.Equal("hello", (string)HttpRequestService.GetMessages(Office.GetOffice(1))[0]["Message"]);
                Assert.Empty(HttpRequestService.GetUpdates(Office.GetOffice(1)));
            }
        }

        [Fact]
        public void ATaskListRunsEachTaskAndReportsOneThatFails()
        {
            using (new ServiceFolder())
            {
                Tasks.Calls = "";
                // Each task names a static method as NameSpace.Class.Method and is called with
                // InitialSync as a bool and clinic 1. Every task runs even after one fails, and
                // IgnoreErrors keeps Fails from turning the result false.
                string json = "[{\"NameSpace\":\"DrameTia.Tests\",\"Tasks\":[{\"Class\":\"Tasks\",\"Method\":\"Succeeds\",\"InitialSync\":1}," +
                    "{\"Class\":\"Tasks\",\"Method\":\"Fails\",\"InitialSync\":0,\"IgnoreErrors\":1},{\"Class\":\"Tasks\",\"Method\":\"Succeeds\",\"InitialSync\":0}]}]";
                Assert.True(General.RunTaskFromJson(json, Office.GetOffice(1)));
                Assert.Equal("Succeeds(True,1) Fails(False,1) Succeeds(False,1) ", Tasks.Calls);

                // Without IgnoreErrors the failing task makes the result false, and a task that
                // throws gives false rather than the exception.
                Assert.False(General.RunTaskFromJson(json.Replace(",\"IgnoreErrors\":1", ""), Office.GetOffice(1)));
                Assert.False(General.RunTaskFromJson("[{\"NameSpace\":\"DrameTia.Tests\",\"Tasks\":[{\"Class\":\"Tasks\",\"Method\":\"Throws\"}]}]", Office.GetOffice(1)));
            }
        }

        [Fact]
        public void SQLiteStorageSavesATableAndItsIndexAndReplacesIt()
        {
            using (new ServiceFolder())
            {
                DataTable rows = Rows(3);
                rows.Columns.Add("OffsetValue");
                foreach (DataRow row in rows.Rows) row["OffsetValue"] = "10";
                // Passing false appends 2 rows to the first 3, giving 5; passing true later
                // replaces them with 1. The index table keeps the OffsetValue column that rows
                // carries.
                SQLiteStorage.ImportDataToSQLiteDatabase("Patients", rows);
                SQLiteStorage.ImportDataToSQLiteDatabase("Patients", Rows(2), false);
                SQLiteStorage.SaveIndex(rows, "PAT_DATIndex", "name");
                Assert.Equal(5L, Scalar("SELECT COUNT(*) FROM Patients"));
                Assert.Equal("10", Scalar("SELECT MIN(OffsetValue) FROM PAT_DATIndex"));

                SQLiteStorage.ImportDataToSQLiteDatabase("Patients", Rows(1), true);
                Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Patients"));
            }
        }

        private static object Scalar(string sql)
        {
            // Opens Database.sqlite in the current working folder, the file SQLiteStorage is
            // checked against.
            using (var conn = new SQLiteConnection("Data Source=Database.sqlite;Version=3;"))
            {
                conn.Open();
                return new SQLiteCommand(sql, conn).ExecuteScalar();
            }
        }

        private static DataTable Rows(int count)
        {
            var table = new DataTable();
            table.Columns.Add("name");
            // A single "name" column holding p0 up to p(count-1).
            for (int i = 0; i < count; i++) table.Rows.Add("p" + i);
            return table;
        }
    }

    public static class Tasks
    {
        /// <summary>
        /// Static, so every call appends here in order. The task test resets it first.
        /// </summary>
        public static string Calls = "";
        public static bool Succeeds(bool initialSync, int clinic) { Calls += "Succeeds(" + initialSync + "," + clinic + ") "; return true; }
        public static bool Fails(bool initialSync, int clinic) { Calls += "Fails(" + initialSync + "," + clinic + ") "; return false; }
        public static bool Throws(bool initialSync, int clinic) { throw new System.InvalidOperationException("task broke"); }
    }
}
