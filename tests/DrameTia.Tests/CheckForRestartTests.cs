using DrameTia.Jobs;
using PridaNor.Helpers;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DrameTia.Tests
{
    [Collection("service")]
    public class CheckForRestartTests
    {
        /// <summary>
        /// With no tray or updater running and the server asking for a restart, the check starts both
        /// programs from the install folder and flags the restart. The programs are native stand-ins
        /// that Mono sees under their names (see PridaNor.Tests).
        /// </summary>
        [Fact]
        public void CheckForRestartStartsTheMissingProgramsAndHonoursTheServersRequest()
        {
            using (var folder = new ServiceFolder())
            {
                foreach (string program in new[] { "GarleVan", "EvviVex" })
                {
                    File.Copy("/bin/sleep", folder.Path + program);
                    File.WriteAllText(folder.Path + program + ".exe", "#!/bin/sh\nsh -c \"\\\"$(dirname \"$0\")/" + program + "\\\" 600 & wait\" &\n");
                    Process.Start("chmod", "+x " + folder.Path + program + ".exe").WaitForExit();
                }
                Config.Offices[0].RdOfficeId = "77";
                File.WriteAllText(folder.Path + "server/trayapp/77", "true");
                RegistryUtils.SetValue("Settings", "OperatingMode", "");
                RegistryUtils.SetValue("API", "RestartService", "");
                try
                {
                    Monitoring.CheckForRestart();
                    Assert.Single(Process.GetProcessesByName("GarleVan"));
                    Assert.Single(Process.GetProcessesByName("EvviVex"));
                    Assert.Equal("true", RegistryUtils.GetValue("API", "RestartService"));
                }
                finally
                {
                    foreach (string program in new[] { "GarleVan", "EvviVex" })
                    {
                        foreach (Process running in Process.GetProcessesByName(program)) running.Kill();
                    }
                }
            }
        }
    }
}
