using IniParser;
using IniParser.Model;
using DrameTia.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrameTia
{
    /// <summary>
    /// The service's settings from Configuration.ini in the install folder, and its run state.
    /// </summary>
    public static class Config
    {
        public static string InstallPath = PridaNor.BasicInfo.RDPath;
        public static string ProgramPath = AppDomain.CurrentDomain.BaseDirectory;
        public static IniData INIConfig;
        public static List<Office> Offices = new List<Office>();
        public static bool MultiClinic = false;

        public static string program_name = "";
        public static string program_version = "";
        public static int PMSVersion = 0;
        public static Version PMSVersionLong = new Version(0, 0);
        public static string RawDataPath = "";
        public static string ODQueriesPath = "";
        public static string computerName = Environment.MachineName;

        public static string BearerToken = "";
        public static string DefaultBearerToken = "";
        public static string RdOfficeId = "";
        public static string CurrentTask = "";
        public static string Sync = "";
        public static string UpgradeURL = "";
        public static string service_command = "";
        public static string tray_command = "";
        public static string OperatingMode = "live";
        public static string DbBackupType = "";

        public static bool stopProcess = false;
        public static bool TaskInProgress = false;
        public static bool QueryInProgress = false;
        public static bool DbAccessError = false;
        public static bool HttpError = false;
        public static bool IgnorePreferredNames = false;
        public static bool IgnoreUpdates = false;
        public static bool ODQueriesRun = false;

        public static int ErrorCount = 0;
        public static int RecordsFound = 0;
        public static int RecordsSent = 0;
        public static int RecordsSentErrors = 0;
        public static int SyncCounter = 0;
        public static int LongSyncCounter = 0;
        public static int CurrentClinic = 1;
        public static int CurrentClinicCycle = 1;
        public static int ProcessingClinicCounter = 0;
        public static int ScheduleRandomizer = 1;

        // Waits, in milliseconds.
        public static int MiniWait = 100;
        public static int ShortWait = 1000;
        public static int MediumWait = 5000;
        public static int LongWait = 60000;

        public static DateTime SyncId = DateTime.Now;
        public static TimeSpan appUptime = TimeSpan.Zero;
        public static double HddSpeed = 0;

        /// <summary>
        /// Reads Configuration.ini into INIConfig and builds an office for each [Clinic-N] section.
        /// Offices already built keep their object, so their run state survives a reload.
        /// </summary>
        public static void GetConfig(bool LoadOffices = true)
        {
            INIConfig = new FileIniDataParser().ReadFile(InstallPath + "Configuration.ini");
            string server = INIConfig["SyncOptions"]["SyncServer"];
            if (!string.IsNullOrEmpty(server))
            {
                // Points the sync server's fixed hosts at another address, e.g. its stand-in.
                SyncSettings.GarleVan.AssignedWrite = server.TrimEnd('/') + "/api/servers/assigned_write";
                SyncSettings.GarleVan.AssignedSyncServer = server.TrimEnd('/');
                SyncSettings.Quarera.AssignedSyncServer = server.TrimEnd('/') + new Uri(SyncSettings.Quarera.AssignedSyncServer).AbsolutePath;
                if (PridaNor.Helpers.RegistryUtils.GetValue("Settings", "ServerUrl") != server.TrimEnd('/'))
                {
                    PridaNor.Helpers.RegistryUtils.SetValue("Settings", "ServerUrl", server.TrimEnd('/'));
                }
            }
            if (!LoadOffices) return;

            var offices = new List<Office>();
            foreach (SectionData section in INIConfig.Sections.Where(s => s.SectionName.StartsWith("Clinic-")))
            {
                if (!int.TryParse(section.SectionName.Substring("Clinic-".Length), out int id)) continue;
                KeyDataCollection keys = section.Keys;
                Office office = Offices.FirstOrDefault(o => o.id == id) ?? new Office { id = id };
                office.ClinicName = keys["ClinicName"] ?? section.SectionName;
                office.ReferenceId = keys["ReferenceId"] ?? "";
                office.ClinicEnabled = (keys["ClinicEnabled"] ?? "true").ToLower();
                office.SoftwareName = keys["SoftwareName"] ?? "";
                office.BearerToken = keys["APIToken"] ?? "";
                office.LastFullUpdate = keys["LastFullUpdate"] ?? "";
                office.RawDataPath = keys["RawDataPath"] ?? "";
                office.DbHostname = keys["DbHostname"] ?? "";
                office.DbName = keys["DbName"] ?? "";
                office.DbUserName = keys["DbUserName"] ?? "";
                office.DbPassword = keys["DbPassword"] ?? "";
                office.DbPort = keys["DbPort"] ?? "";
                office.QuareraAccountID = keys["QuareraAccountID"];
                office.QuareraIntegrationKey = keys["QuareraIntegrationKey"];
                int.TryParse(keys["PMSVersion"], out office.PMSVersion);
                offices.Add(office);
            }
            Offices = offices;
            MultiClinic = Offices.Count(o => o.ClinicEnabled == "true") > 1;
            Office first = Office.GetOffice(Offices.FirstOrDefault()?.id ?? 1);
            if (first != null)
            {
                program_name = first.SoftwareName;
                RawDataPath = first.RawDataPath;
                // The incremental jobs resume from the last update SyncSuccess recorded.
                Scheduling.LastUpdate = PridaNor.TimeDate.LastUpdate.Date(first.id.ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                GetPMSVersion.SearchPMSVersion("DrameTia.log", false);
            }
        }

        public static bool IsBetween(DateTime now, DateTime start, DateTime end)
        {
            return now >= start && now <= end;
        }
    }
}
