/*
 * Starts GarleVan.exe under mono from the test's base directory and expects it to still be running
 * after eight seconds. It then expects the tray to have overwritten a registry timestamp with one
 * from the last minute. A display must be set before the tray is launched.
 */
using PridaNor.Helpers;
using System;
using System.Diagnostics;
using System.Globalization;
using Xunit;

namespace GarleVan.Tests
{
    public class TrayTests
    {
        /// <summary>The tray starts, stays up and records its activity for the service's keep-alive.</summary>
        [Fact]
        public void TheTrayStartsStaysUpAndRecordsItsActivity()
        {
            Assert.NotNull(Environment.GetEnvironmentVariable("DISPLAY"));
            // The old timestamp means the final check passes only if the tray wrote a new value
            // during this run.
            RegistryUtils.SetValue("API", "TrayLastCheck", "2000-01-01 00:00:00");
            using (Process tray = Process.Start(new ProcessStartInfo("mono", "GarleVan.exe") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }))
            {
                // If WaitForExit returns true within 8000 ms, the tray quit early; otherwise the
                // test kills it so that no process outlives the test.
                bool exited = tray.WaitForExit(8000);
                if (!exited) tray.Kill();
                Assert.False(exited, "the tray program exited at its start");
            }
            DateTime lastCheck = DateTime.ParseExact(RegistryUtils.GetValue("API", "TrayLastCheck"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.True(DateTime.Now - lastCheck < TimeSpan.FromMinutes(1), "the tray did not record its activity");
        }
    }
}
