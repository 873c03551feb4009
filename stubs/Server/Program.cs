// Local stand-in for the three servers the reader talks to:
// - the library storage: files of the data folder under /library/ (catalog, packages, update manifest);
// - the activation (licence) server under /api/: version, time, notices and pair/cancel answer,
//   every licence request (pair/start, pair/status, school-code/activate, license/sync-device,
//   license/check) is refused and grants nothing;
// - the update feed: just the manifest file in the data folder (/library/updates/windows.json).
// Usage: FenroRenServer.exe <port> <dataDir>
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace FenroRenServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: FenroRenServer.exe <port> <dataDir>");
                return 2;
            }
            using (var server = new StandInServer(port, args[1]))
            {
                server.Start();
                Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
                // Serves until the process is killed (Ctrl+C). Stdin is not watched: a background
                // job started from a script gets /dev/null as stdin and would stop at once.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }

    public sealed class StandInServer : IDisposable
    {
        private const string Refusal =
            "{\"ok\":false,\"error\":\"Activation is not available from this local stand-in server.\"}";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;
        private Thread _thread;

        public StandInServer(int port, string dataDir)
        {
            _root = Path.GetFullPath(dataDir);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "StandInServer" };
            _thread.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                string method = ctx.Request.HttpMethod;
                switch (path.TrimEnd('/'))
                {
                    case "/api/pair/start":
                    case "/api/pair/status":
                    case "/api/school-code/activate":
                    case "/api/license/sync-device":
                    case "/api/license/check":
                        SendJson(ctx, 200, Refusal);
                        return;
                    case "/api/pair/cancel":
                        SendJson(ctx, 200, "{\"ok\":true,\"status\":\"canceled\"}");
                        return;
                    case "/api/version":
                        SendJson(ctx, 200, "{\"ok\":true,\"version\":\"stand-in\",\"serverUtc\":\"" + UtcNow() + "\"}");
                        return;
                    case "/api/time":
                        long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        SendJson(ctx, 200, "{\"ok\":true,\"serverUtc\":\"" + UtcNow() + "\",\"serverTimeMs\":" + ms + "}");
                        return;
                    case "/api/notices":
                        string notices = Path.Combine(_root, "notices.json");
                        SendJson(ctx, 200, File.Exists(notices) ? File.ReadAllText(notices) : "{\"notices\":[]}");
                        return;
                }
                string file = method == "GET" ? MapLibraryPath(path) : null;
                if (file == null)
                {
                    SendJson(ctx, 404, "{\"ok\":false,\"error\":\"Not found.\"}");
                    return;
                }
                SendFile(ctx, file);
            }
            catch
            {
                try { ctx.Response.Abort(); } catch { }
            }
        }

        // /library/<rel> -> <dataDir>/<rel>, only for existing files inside the data folder.
        private string MapLibraryPath(string path)
        {
            const string prefix = "/library/";
            if (!path.StartsWith(prefix, StringComparison.Ordinal)) return null;
            string rel = path.Substring(prefix.Length).Replace('\\', '/');
            if (rel.Length == 0 || rel.Contains("\0")) return null;
            foreach (string part in rel.Split('/'))
            {
                if (part == "..") return null;
            }
            string full = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
            string rootWithSep = _root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(rootWithSep, StringComparison.Ordinal)) return null;
            return File.Exists(full) ? full : null;
        }

        private static void SendFile(HttpListenerContext ctx, string file)
        {
            var res = ctx.Response;
            using (var input = File.OpenRead(file))
            {
                res.StatusCode = 200;
                res.ContentType = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? "application/json; charset=utf-8"
                    : "application/octet-stream";
                res.ContentLength64 = input.Length;
                input.CopyTo(res.OutputStream);
            }
            res.Close();
        }

        private static void SendJson(HttpListenerContext ctx, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            var res = ctx.Response;
            res.StatusCode = status;
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
            res.Close();
        }

        private static string UtcNow()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
