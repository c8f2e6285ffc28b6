// Stand-in for the remote sync server (not the real one): a small HTTP server on 127.0.0.1
// that answers the calls the programs make from the files in its data folder.
//   GET /files/{name}          -> data/files/{name}
//   GET /api/trayapp/{id}?...  -> data/trayapp/{id} ("true" asks for a restart), else "false"
//   GET /api/servers/assigned_write -> data/offices/{bearer token}.json, its empty "host" filled
//                                      with this server's address; 401 for an unknown token
//   GET /api/connector/updates|messages -> data/{updates|messages}/{token}.json, taken off the
//                                      queue once read; {"data":[]} when none is queued
//   POST /api/...              -> stored as data/received/{path, / as _}/{n}.json (gzip undone)
//                                 and answered "OK"; 500 when data/refused/{last path part}
//                                 exists; /api/opendental/new_appointments answers
//                                 data/new_appointments.json
//   POST /flow/saveCustomerData/ -> stored the same way: Quarera's address, pointed here too
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace SyncServer
{
    public class Server
    {
        public readonly string DataPath;
        private readonly HttpListener listener = new HttpListener();

        public Server(string dataPath)
        {
            DataPath = Path.GetFullPath(dataPath);
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            new Server(data).Start(prefix);
            Console.WriteLine("Sync server stand-in on " + prefix + " serving " + data);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    try { Answer(context); }
                    catch (Exception ex) { Reply(context.Response, 500, ex.Message); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (path.StartsWith("/files/"))
            {
                string file = DataFile("files", path.Substring("/files/".Length));
                if (file == null || !File.Exists(file)) { Reply(context.Response, 404, "not found"); return; }
                Reply(context.Response, 200, File.ReadAllBytes(file));
            }
            else if (path.StartsWith("/api/trayapp/"))
            {
                string file = DataFile("trayapp", path.Substring("/api/trayapp/".Length));
                Reply(context.Response, 200, file != null && File.Exists(file) ? File.ReadAllText(file).Trim() : "false");
            }
            else if (path == "/api/servers/assigned_write")
            {
                string file = DataFile("offices", Token(context) + ".json");
                if (file == null || !File.Exists(file)) { Reply(context.Response, 401, "unknown office"); return; }
                string self = context.Request.Url.GetLeftPart(UriPartial.Authority);
                Reply(context.Response, 200, File.ReadAllText(file).Replace("\"host\": \"\"", "\"host\": \"" + self + "\""));
            }
            else if (context.Request.HttpMethod == "GET" && (path == "/api/connector/updates" || path == "/api/connector/messages"))
            {
                string file = DataFile(path.Substring("/api/connector/".Length), Token(context) + ".json");
                if (file == null || !File.Exists(file)) { Reply(context.Response, 200, "{\"data\":[]}"); return; }
                string queued = File.ReadAllText(file);
                File.Delete(file);
                Reply(context.Response, 200, queued);
            }
            else if (context.Request.HttpMethod == "POST" && (path.StartsWith("/api/") || path == "/flow/saveCustomerData/"))
            {
                Receive(context, path);
            }
            else
            {
                Reply(context.Response, 404, "not found");
            }
        }

        private void Receive(HttpListenerContext context, string path)
        {
            Stream body = context.Request.InputStream;
            if (context.Request.Headers["Content-Encoding"] == "gzip") body = new GZipStream(body, CompressionMode.Decompress);
            string json;
            using (var reader = new StreamReader(body, Encoding.UTF8)) json = reader.ReadToEnd();
            string refused = DataFile("refused", path.Substring(path.LastIndexOf('/') + 1));
            if (refused != null && File.Exists(refused)) { Reply(context.Response, 500, "refused"); return; }
            lock (listener)
            {
                string folder = Path.Combine(DataPath, "received", path.Trim('/').Replace('/', '_'));
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, (Directory.GetFiles(folder).Length + 1) + ".json"), json);
            }
            string answer = DataFile("", "new_appointments.json");
            Reply(context.Response, 200, path == "/api/opendental/new_appointments" && File.Exists(answer) ? File.ReadAllText(answer) : "OK");
        }

        private static string Token(HttpListenerContext context)
        {
            string header = context.Request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ") ? header.Substring("Bearer ".Length) : "";
        }

        /// <summary>The file for a name under a data folder, or null when the name leaves it.</summary>
        private string DataFile(string folder, string name)
        {
            string root = Path.Combine(DataPath, folder) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(root + Uri.UnescapeDataString(name));
            return full.StartsWith(root) ? full : null;
        }

        private static void Reply(HttpListenerResponse response, int status, string text)
        {
            Reply(response, status, Encoding.UTF8.GetBytes(text));
        }

        private static void Reply(HttpListenerResponse response, int status, byte[] body)
        {
            response.StatusCode = status;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
