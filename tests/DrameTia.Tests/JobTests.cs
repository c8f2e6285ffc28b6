/*
 * Office builds a clinic configuration around a given office line and resets the shared static
 * state in Config, Scheduling and SyncSettings. Run creates a job class under DrameTia.Jobs by
 * name, executes it with a null context and waits for it to finish. WithSchedule marks the initial
 * sync done in the registry, creates a Quartz scheduler as Scheduling.CurrentSchedule and runs the
 * test body. It always shuts the scheduler down and clears the registry skip afterwards. Scheduled
 * and NextFire read that scheduler, so they only work inside WithSchedule.
 */
using DrameTia.Jobs;
using PridaNor.Helpers;
using Quartz;
using Quartz.Impl.Matchers;
using System;
using System.IO;
using System.Linq;
using Xunit;
using static DrameTia.Tests.Offices;

namespace DrameTia.Tests
{
    /// <summary>The service's scheduled jobs and the server's manual sync modes, for each kind of office on the stand-ins.</summary>
    [Collection("service")]
    public class JobTests
    {
        /// <summary>Each kind's definition sync posts its providers, and its incremental run what changed (PracticeWorks: its cleanup).</summary>
        [Theory]
        [InlineData(OpenDental, "OpenDental.DefinitionSync", "/api/opendental/providers")]
        [InlineData(OpenDental, "OpenDental.UpdatesForServer", "/api/opendental/appointments")]
        [InlineData(Eaglesoft, "Eaglesoft.DefinitionSync", "/api/practicemanagement/providers")]
        [InlineData(Eaglesoft, "Eaglesoft.UpdatesForServer", "/api/practicemanagement/appointments")]
        [InlineData(Pelnero, "Pelnero.DefinitionSync", "/api/practicemanagement/providers")]
        [InlineData(Pelnero, "Pelnero.UpdatesForServer", "/api/pelnero/appointments")]
        [InlineData(PracticeWorks, "PracticeWorks.DefinitionSync", "/api/practicemanagement/providers")]
        [InlineData(PracticeWorks, "PracticeWorks.UpdatesForServer", "/api/practicemanagement/sync/patients")]
        [InlineData(G4, "PelneroG4.DefinitionSync", "/api/practicemanagement/providers")]
        [InlineData(G4, "PelneroG4.UpdatesForServer", "/api/pelnero/appointments")]
        [InlineData(EzDental, "EzDental.DefinitionSync", "/api/practicemanagement/providers")]
        public void EachKindsScheduledJobPostsItsRows(string office, string job, string url)
        {
            // Every row reads the practice files at Offices.PracticeFiles; only the office line
            // changes.
            using (var folder = Office(office))
            {
                Run(job);
                // The test checks only that some post reached the URL, not what it contained.
                Assert.NotEmpty(folder.Received(url));
            }
        }

        /// <summary>The accounting jobs send the patients' balances only between 19:00 and 20:00.</summary>
        [Theory]
        [InlineData(OpenDental, "OpenDental.Accounting", "/api/opendental/patient_accounting")]
        [InlineData(Eaglesoft, "Eaglesoft.Accounting", "/api/practicemanagement/patient_accounting")]
        [InlineData(PracticeWorks, "PracticeWorks.Accounting", "/api/practicemanagement/patient_accounting")]
        public void AccountingRunsOnlyInItsEveningWindow(string office, string job, string url)
        {
            using (var folder = Office(office))
            {
                // The expectation comes from the local hour read before the run: at hour 19 a post
                // is required, and at any other hour none is allowed.
                bool inWindow = DateTime.Now.Hour == 19;
                Run(job);
                Assert.Equal(inWindow, folder.Received(url).Length > 0);
            }
        }

        /// <summary>The jobs that read from the server take the updates it queued for the office.</summary>
        [Theory]
        [InlineData(OpenDental, "OpenDental.UpdatesFromServer")]
        [InlineData(Pelnero, "Pelnero.UpdatesFromServer")]
        [InlineData(PracticeWorks, "PracticeWorks.UpdatesFromServer")]
        [InlineData(G4, "PelneroG4.UpdatesFromServer")]
        [InlineData(EzDental, "EzDental.UpdatesFromServer")]
        public void UpdatesFromServerTakesTheQueuedUpdates(string office, string job)
        {
            using (var folder = Office(office))
            {
                // The queued update file is named after the clinic's APIToken and holds one update
                // for reference 41.
                File.WriteAllText(folder.Path + "server/updates/token-1.json", "{\"data\":[{\"id\":\"1\",\"reference_id\":\"41\"}]}");
                Run(job);
                // The file is checked up to 50 times, 100 ms apart, five seconds in all, since it
                // may be removed after Execute returns.
                for (int i = 0; i < 50 && File.Exists(folder.Path + "server/updates/token-1.json"); i++) System.Threading.Thread.Sleep(100);
                Assert.False(File.Exists(folder.Path + "server/updates/token-1.json"));
            }
        }

        /// <summary>A job that fails clears the busy flag, so the jobs waiting on it still run.</summary>
        [Fact]
        public void AFailedJobClearsTheBusyFlag()
        {
            using (Office(PracticeWorks))
            {
                // With no offices configured the job is expected to throw, and the busy flag must
                // still be false afterwards.
                Config.Offices.Clear();
                Assert.ThrowsAny<Exception>(() => Run("PracticeWorks.UpdatesFromServer"));
                Assert.False(Config.TaskInProgress);
            }
        }

        /// <summary>An initial sync that a stop request ends in an office's task list clears the busy flag.</summary>
        [Theory]
        [InlineData(OpenDental, "OpenDental.InitialSync")]
        [InlineData(Pelnero, "Pelnero.InitialSync")]
        [InlineData(PracticeWorks, "PracticeWorks.InitialSync")]
        public void AStoppedInitialSyncClearsTheBusyFlag(string office, string job)
        {
            using (Office(office))
            {
                // stopProcess is static, so it is set before the job and reset in finally to keep
                // it from stopping jobs in later tests.
                Config.stopProcess = true;
                try
                {
                    Run(job);
                    Assert.False(Config.TaskInProgress);
                }
                finally
                {
                    Config.stopProcess = false;
                }
            }
        }

        /// <summary>
        /// Hourly leaves the schedule alone below ten errors and rebuilds it at ten; ReInitialize always
        /// rebuilds it, and every other job comes due before its next rebuild.
        /// </summary>
        [Fact]
        public void HourlyAndReInitializeRebuildTheSchedule()
        {
            using (Office(OpenDental))
            {
                WithSchedule(() =>
                {
                    // At nine errors Hourly leaves the schedule empty. At ten it resets the count
                    // to 0 and schedules seven jobs, listed here in sorted order because Scheduled
                    // sorts the names.
                    Config.ErrorCount = 9;
                    Run("Hourly");
                    Assert.Empty(Scheduled());
                    Config.ErrorCount = 10;
                    Run("Hourly");
                    Assert.Equal(0, Config.ErrorCount);
                    Assert.Equal(new[] { "Accounting", "CheckForRestart", "DefinitionSync", "Hourly", "ReInitialize", "UpdatesForServer", "UpdatesFromServer" }, Scheduled());
                    // The scheduler is cleared first, so the seven jobs counted next come from
                    // ReInitialize alone.
                    Scheduling.CurrentSchedule.Clear().Wait();
                    Scheduling.CheckFrequency = 3; // the server's default sync_check
                    Run("ReInitialize");
                    Assert.Equal(7, Scheduled().Length);
                    // Each other job's next fire time must come before ReInitialize's next one, so
                    // each runs before the schedule is rebuilt.
                    DateTimeOffset rebuild = NextFire("ReInitialize");
                    Assert.All(Scheduled().Where(name => name != "ReInitialize"), name => Assert.True(NextFire(name) < rebuild, name + " comes due after the next rebuild"));
                });
            }
        }

        /// <summary>The sync value the server sends runs its manual mode for the office's kind, then the schedule is rebuilt (macconflict: the basic one).</summary>
        [Theory]
        [InlineData("minisync", OpenDental, "/api/opendental/patient_accounting")]
        [InlineData("minisync", G4, "/api/pelnero/appointments")]
        [InlineData("historical", Eaglesoft, "/api/practicemanagement/historical_procedures")]
        [InlineData("insurance", Pelnero, "/api/opendental/insurance")]
        [InlineData("syncmaint", EzDental, "/api/practicemanagement/sync/appointments")]
        [InlineData("macconflict", OpenDental, null)]
        public void TheServersSyncValueRunsItsManualMode(string mode, string office, string url)
        {
            using (var folder = Office(office))
            {
                // The G4 store is loaded from the practice files before the command runs.
                if (office == G4) Database.Pelnero.G4.DataQuickStore.GetFreshData();
                WithSchedule(() =>
                {
                    // The mode string goes to SyncCommand with a null second argument. A row with
                    // a null url checks only the rebuilt schedule that follows.
                    JSONDataSources.SyncCommands.SyncCommand(mode, null);
                    if (url != null) Assert.NotEmpty(folder.Received(url));
                    Assert.Contains("ReInitialize", Scheduled());
                });
            }
        }

        /// <summary>A schedule of the service's own kind, without GetRuntimeInfo (the test plays the server), shut down after.</summary>
        private static void WithSchedule(Action run)
        {
            // The registry marks the initial sync done, stamps a full update as of now, and skips
            // the GetRuntimeInfo section before the options are read.
            RegistryUtils.SetValue("Clinic-1", "InitialSyncCompleted", "true");
            RegistryUtils.SetValue("Clinic-1", "LastFullUpdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            RegistryUtils.SetValue("SyncOptions", "SkipSection", "GetRuntimeInfo");
            ScheduleManager.SetScheduleOptions();
            // GetScheduler().Result blocks until the scheduler exists, and the test body then
            // works on this instance through Scheduling.CurrentSchedule.
            Scheduling.CurrentSchedule = Scheduling.ScheduleFactory.GetScheduler().Result;
            try
            {
                ScheduleManager.PMS = Config.program_name;
                run();
            }
            finally
            {
                // Shutdown(false) does not wait for running jobs. The scheduler is then dropped
                // and the skip cleared, so later tests see neither.
                Scheduling.CurrentSchedule.Shutdown(false).Wait();
                Scheduling.CurrentSchedule = null;
                RegistryUtils.SetValue("SyncOptions", "SkipSection", "");
            }
        }

        private static string[] Scheduled()
        {
            // Returns the names of all jobs in any group, sorted, so comparisons do not depend on
            // the order jobs were registered.
            return Scheduling.CurrentSchedule.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).Result.Select(key => key.Name).OrderBy(name => name).ToArray();
        }

        private static DateTimeOffset NextFire(string job)
        {
            // The trigger is looked up under the job's own name in the default group. Value throws
            // if the trigger has no further fire time.
            return Scheduling.CurrentSchedule.GetTrigger(new TriggerKey(job)).Result.GetNextFireTimeUtc().Value;
        }

        private static ServiceFolder Office(string office)
        {
            // RawDataPath points at the shared Offices.PracticeFiles folder, and the office line
            // follows the clinic's settings.
            var folder = new ServiceFolder("[Clinic-1]\nAPIToken=token-1\nClinicEnabled=true\nRawDataPath=" + Offices.PracticeFiles + "\n" + office + "\n");
            Database.ParseFile.Definitions.LoadTableDefinitions(Settings.Office.GetOffice(1));
            Config.ShortWait = 10;
            // These statics persist between tests, so the busy and stop flags are cleared and the
            // sync counter, last update and minimum record date are set to fixed values.
            Config.TaskInProgress = Config.stopProcess = false;
            Config.SyncCounter = 5;
            Scheduling.LastUpdate = DateTime.Now.AddMonths(-2).ToString("yyyy-MM-dd HH:mm:ss");
            SyncSettings.GarleVan.MinimumRecordDate = DateTime.Now.AddMonths(-3).ToString("yyyy-MM-dd HH:mm:ss");
            return folder;
        }

        private static void Run(string job)
        {
            // PMS is set to the program name before each job. The job type is then created by name
            // under DrameTia.Jobs and executed with a null context, blocking until its task ends.
            // An unknown name makes GetType return null, and CreateInstance then throws.
            ScheduleManager.PMS = Config.program_name;
            ((IJob)Activator.CreateInstance(typeof(Program).Assembly.GetType("DrameTia.Jobs." + job))).Execute(null).Wait();
        }
    }
}
