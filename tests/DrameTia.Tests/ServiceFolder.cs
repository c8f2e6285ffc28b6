using DrameTia.Database;
using PridaNor;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace DrameTia.Tests
{
    /// <summary>
    /// A fresh install folder with a Configuration.ini that points the service at the sync
    /// server's stand-in, started on a free port with an office for the token "token-1".
    /// </summary>
    public class ServiceFolder : IDisposable
    {
        public readonly string Path;
        public readonly string ServerUrl;
        public readonly SyncServer.Server Server;

        public ServiceFolder(string clinics = "[Clinic-1]\nSoftwareName=OpenDental\nAPIToken=token-1\n", string syncOptions = "")
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DrameTiaTest" + Guid.NewGuid().ToString("N")) + System.IO.Path.DirectorySeparatorChar;
            // The PracticeWorks stand-in's login (stubs/PracticeWorksDB), as the driver reads it.
            foreach (string setting in new[] { "PGPORT=6597", "PGDATABASE=PWDATA", "PGUSER=ddpuser", "PGPASSWORD=YOUR_DB_PASSWORD" })
            {
                Environment.SetEnvironmentVariable(setting.Split('=')[0], setting.Split('=')[1]);
            }
            foreach (string folder in new[] { "server/offices", "server/updates", "server/messages", "server/refused", "server/files", "server/trayapp" })
            {
                Directory.CreateDirectory(Path + folder);
            }
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ServerUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new SyncServer.Server(Path + "server");
            Server.Start(ServerUrl + "/");
            File.WriteAllText(Path + "server/offices/token-1.json", "{\"data\": {\"host\": \"\", \"pagination_limit\": \"2\", \"office_id\": \"77\"}}");
            File.WriteAllText(Path + "Configuration.ini", "[SyncOptions]\nSyncServer=" + ServerUrl + "\nOverrideWriteFrequency=false\nOverrideReadFrequency=false\n" + syncOptions + "\n" + clinics);
            BasicInfo.RDPath = Config.InstallPath = Path;
            Environment.CurrentDirectory = Path;
            Config.Offices.Clear();
            Config.RecordsSent = Config.RecordsSentErrors = Config.ErrorCount = 0;
            DatabaseTools.ClearDataComparisons();
            Config.GetConfig();
        }

        /// <summary>
        /// Runs "Class.Method Class.Method ..." of the namespace as a task list of the office, as the
        /// jobs run theirs.
        /// </summary>
        public bool Run(string nameSpace, string tasks, int initialSync = 1)
        {
            string list = string.Join(",", tasks.Split(' ').Select(t => "{\"Class\":\"" + t.Split('.')[0] + "\",\"Method\":\"" + t.Split('.')[1] + "\",\"InitialSync\":" + initialSync + "}"));
            return Helpers.General.RunTaskFromJson("[{\"NameSpace\":\"" + nameSpace + "\",\"Tasks\":[" + list + "]}]", Settings.Office.GetOffice(1));
        }

        /// <summary>
        /// Starts DrameTia.exe under mono in this folder, with the built service copied in; freshRegistry
        /// gives it a registry of its own that holds nothing yet, as on a new machine.
        /// </summary>
        public Process StartService(bool redirectOutput = false, bool freshRegistry = false)
        {
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (!File.Exists(Path + System.IO.Path.GetFileName(file))) File.Copy(file, Path + System.IO.Path.GetFileName(file));
            }
            var start = new ProcessStartInfo("mono", "DrameTia.exe") { UseShellExecute = false, RedirectStandardOutput = redirectOutput, WorkingDirectory = Path };
            if (freshRegistry) start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path + "registry";
            return Process.Start(start);
        }

        /// <summary>The values of a field in the rows the stand-in received at that path.</summary>
        public string[] Values(string path, string field)
        {
            return Received(path).SelectMany(page => (Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.Linq.JObject.Parse(page)["data"]).Select(row => (string)row[field]).ToArray();
        }

        /// <summary>The JSON bodies the stand-in received at that path, in order.</summary>
        public string[] Received(string path)
        {
            string folder = Path + "server/received/" + path.Trim('/').Replace('/', '_');
            return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => int.Parse(System.IO.Path.GetFileNameWithoutExtension(f))).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public void Dispose()
        {
            Server.Stop();
            Environment.CurrentDirectory = System.IO.Path.GetTempPath();
            Directory.Delete(Path, true);
        }
    }

    [CollectionDefinition("service", DisableParallelization = true)]
    public class ServiceCollection { }

    /// <summary>The [Clinic-1] settings of an office of each kind on its stand-in (stubs/).</summary>
    public static class Offices
    {
        public const string OpenDental = "SoftwareName=OpenDental\nDbHostname=127.0.0.1\nDbName=opendental\nDbUserName=opendental\nDbPort=3306\nPMSVersion=21.3.40";
        public const string Eaglesoft = "SoftwareName=Eaglesoft\nDbName=eaglesoft\nDbUserName=eaglesoft\nDbPassword=/+ZAsIyRmohDgaU+zLTNTjt/yNqMFsYGysrniK88Tg5TN6J2i+kxFseYyBbTIG16m54RHDqdKdkQRLNpd5HBmQ==";
        public const string Pelnero = "SoftwareName=Pelnero\nPMSVersion=50\nDbHostname=127.0.0.1\nDbName=PelneroSQL\nDbUserName=ddpuser\nDbPassword=YOUR_DB_PASSWORD\nDbPort=6597";
        public const string PracticeWorks = "SoftwareName=PracticeWorks\nDbHostname=127.0.0.1";
        public const string G4 = "SoftwareName=Pelnero\nPMSVersion=40";
        public const string EzDental = "SoftwareName=EzDental";

        /// <summary>The sample practice files of stubs/PracticeFiles, for the G4 and EzDental offices.</summary>
        public static readonly string PracticeFiles = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/PracticeFiles"));
    }
}
