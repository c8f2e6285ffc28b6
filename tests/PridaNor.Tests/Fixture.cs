using PridaNor;
using PridaNor.Helpers;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PridaNor.Tests
{
    /// <summary>
    /// A fresh install folder (RDPath) and the sync server's stand-in on a free port, with the
    /// registry's ServerUrl pointing at it. The tests share the registry, so they run one at a time.
    /// </summary>
    public class InstallFolder : IDisposable
    {
        public readonly string Path;
        public readonly SyncServer.Server Server;

        public InstallFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PridaNorTest" + Guid.NewGuid().ToString("N")) + System.IO.Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path);
            Directory.CreateDirectory(Path + "server/files");
            Directory.CreateDirectory(Path + "server/trayapp");
            BasicInfo.RDPath = Path;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new SyncServer.Server(Path + "server");
            Server.Start("http://127.0.0.1:" + port + "/");
            RegistryUtils.SetValue("Settings", "ServerUrl", "http://127.0.0.1:" + port);
            RegistryUtils.SetValue("Settings", "OperatingMode", "");
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(Path, true);
        }
    }

    [CollectionDefinition("registry", DisableParallelization = true)]
    public class RegistryCollection { }
}
