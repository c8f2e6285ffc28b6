/*
 * Tests PridaNor's logging, downloads, compression and keep-alive checks. Each test gets a fresh
 * install folder and a local sync server. xUnit builds a new instance per test, so the folder
 * field is created before each test and disposed after it.
 */
using PridaNor.Helpers;
using PridaNor.Http;
using PridaNor.ProcessManagement;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PridaNor.Tests
{
    [Collection("registry")]
    public class PridaNorTests : IDisposable
    {
        private readonly InstallFolder folder = new InstallFolder();

        public void Dispose() => folder.Dispose();

        [Fact]
        public void LogWritesTheFileOnlyWhenDebugModeAndLevelSaySo()
        {
            // The console is captured so the test can show that a message skipped for the file
            // still reaches the output.
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(console);
            try
            {
                RegistryUtils.SetValue("Settings", "DebugMode", "true");
                RegistryUtils.SetValue("Settings", "DebugLevel", "3");
                Log.WriteLine("written at level 3", false, 3, "test.log");
                // Level 5 is above DebugLevel 3, so this line is expected on the console but not
                // in the file.
                Log.WriteLine("skipped at level 5", false, 5, "test.log");
                RegistryUtils.SetValue("Settings", "DebugMode", "false");
                Log.WriteLine("skipped when debug mode is off", false, 1, "test.log");
                // Passing true is expected to write the line even with debug mode off and a level
                // of 9.
                Log.WriteLine("always printed", true, 9, "test.log");
            }
            finally
            {
                // Restoring the writer in finally stops the capture from leaking into later tests
                // if a call throws.
                Console.SetOut(stdout);
            }
            string file = File.ReadAllText(folder.Path + "test.log");
            Assert.Contains("written at level 3", file);
            Assert.Contains("always printed", file);
            // One check covers all three unwanted lines, because each of them contains "skipped".
            Assert.DoesNotContain("skipped", file);
            Assert.Contains("skipped at level 5", console.ToString());
        }

        [Fact]
        public void EachDownloadFetchesTheNamedFileKeepsABackupAndRefusesEscapes()
        {
            File.WriteAllText(folder.Server.DataPath + "/files/setting.txt", "new");
            // The same checks run against each of the three download routes.
            var downloads = new Action<string>[] { n => Get.File(n), n => ProcessCommands.Download.GetFile(n), n => ProcessCommands.Upload.GetFile(n) };
            foreach (var download in downloads)
            {
                // The local copy is reset to "old" on every pass, so the backup check reflects
                // only this iteration's download.
                File.WriteAllText(folder.Path + "setting.txt", "old");
                download("setting.txt");
                Assert.Equal("new", File.ReadAllText(folder.Path + "setting.txt"));
                Assert.Equal("old", File.ReadAllText(folder.Path + "setting.txt.bak"));

                download("../escaped.txt");
                // Path ends with a separator, so this resolves to the folder's parent, where no
                // file may appear.
                Assert.False(File.Exists(folder.Path + "../escaped.txt"));
            }
        }

        [Fact]
        public void CompressionRoundTripsText()
        {
            // The "ë" makes the round trip also check how non-ASCII text is encoded.
            string text = "{\"data\":[{\"name\":\"Zoë\"}]}";
            Assert.Equal(text, Compression.UnCompress(Compression.QuareraCompress(text)));
        }

        [Fact]
        public void WelfareChecksAskForARestartWhenTheProgramIsMissing()
        {
            // No GarleVan process runs in a new folder, so each check reports false.
            Assert.False(WelfareCheck.Tray());
            Assert.False(WelfareCheck.Service());
            Assert.False(WelfareCheck.Updater());
            // With OperatingMode set to "stop", the service check passes, while the tray check
            // still fails.
            RegistryUtils.SetValue("Settings", "OperatingMode", "stop");
            Assert.True(WelfareCheck.Service());
            Assert.False(WelfareCheck.Tray());
        }

        [Fact]
        public void WelfareCheckOfAFreshTrayNeedsNoRestart()
        {
            WriteTray();
            KeepAliveScripts.StartTray("test");
            try
            {
                // The check is expected to pass right after StartTray even though this timestamp
                // is stale.
                RegistryUtils.SetValue("API", "TrayLastCheck", "2000-01-01 00:00:00");
                Assert.True(WelfareCheck.Tray());
            }
            finally
            {
                KeepAliveScripts.CloseTray("test");
            }
        }

        [Fact]
        public void ServerResponseRestartsOnlyWhenTheServerSaysTrue()
        {
            // The server holds no trayapp/7 file yet, so the answer is false.
            Assert.False(WelfareCheck.ServerResponse("7"));
            File.WriteAllText(folder.Server.DataPath + "/trayapp/7", "TRUE");
            Assert.True(WelfareCheck.ServerResponse("7"));
        }

        [Fact]
        public void KeepAliveScriptsStartAndCloseTheTray()
        {
            WriteTray();
            KeepAliveScripts.StartTray("test");
            Assert.Single(Process.GetProcessesByName("GarleVan"));
            KeepAliveScripts.CloseTray("test");
            Assert.Empty(Process.GetProcessesByName("GarleVan"));
        }

        /// <summary>
        /// A GarleVan.exe in the install folder that Mono sees as a process named GarleVan: Mono
        /// names its own children by their path, so the script leaves a detached copy of sleep, whose
        /// shell reaps it once it is killed.
        /// </summary>
        private void WriteTray()
        {
            File.Copy("/bin/sleep", folder.Path + "GarleVan");
            // The script starts the copied sleep for 600 seconds in a background shell and returns
            // at once.
            File.WriteAllText(folder.Path + "GarleVan.exe", "#!/bin/sh\nsh -c \"\\\"$(dirname \"$0\")/GarleVan\\\" 600 & wait\" &\n");
            // WaitForExit makes sure the file is executable before any test starts it.
            Process.Start("chmod", "+x " + folder.Path + "GarleVan.exe").WaitForExit();
        }
    }
}
