using System;
using System.Diagnostics;
using Xunit;

namespace GarleVan.Tests
{
    public class TrayTests
    {
        [Fact]
        public void TheTrayStartsWithItsSettingsFileAndStaysUp()
        {
            Assert.NotNull(Environment.GetEnvironmentVariable("DISPLAY"));
            using (Process tray = Process.Start(new ProcessStartInfo("mono", "GarleVan.exe") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory }))
            {
                bool exited = tray.WaitForExit(8000);
                if (!exited) tray.Kill();
                Assert.False(exited, "the tray program exited at its start");
            }
        }
    }
}
