using System;

namespace DrameTia
{
    public static class GetPMSVersion
    {
        /// <summary>
        /// The practice software's version, from the first office's PMSVersion setting ("40" for
        /// Pelnero G4, "21.3.40" for an OpenDental release): major number, text and full version.
        /// </summary>
        public static void SearchPMSVersion(string Logname = "DrameTia.log", bool Verbose = false)
        {
            string setting = Config.INIConfig?["Clinic-" + (Config.Offices.Count > 0 ? Config.Offices[0].id : 1)]["PMSVersion"] ?? "";
            if (!Version.TryParse(setting.Contains(".") ? setting : setting + ".0", out Version version))
            {
                version = new Version(0, 0);
            }
            Config.PMSVersionLong = version;
            Config.PMSVersion = version.Major;
            Config.program_version = version.Major.ToString();
            if (Verbose)
            {
                Program.WriteLine("PMS version: " + version, false, 5);
            }
        }
    }
}
