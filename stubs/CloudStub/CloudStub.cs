// Stand-in for the two cloud servers TORLARIA talks to (pos-cloud: activate, heartbeat, deactivate,
// check-update; vendor: verify-access, check-subscription, check-update, the update manifest, installer
// downloads). Its licence endpoints always refuse. Its update endpoints do the real work from the
// TORLARIA-Setup-<version>.exe installers in a releases folder (changelog: TORLARIA-Setup-<version>.txt).
// Usage: CloudStub.exe <port> [releases folder, default ./releases]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace TorlaRia.Stubs
{
    public static class CloudStub
    {
        private const string Prefix = "TORLARIA-Setup-";

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string releases = Path.GetFullPath(args.Length > 1 ? args[1] : "releases");
            Listen(port, ctx => Serve(ctx, releases));
            Console.WriteLine($"Cloud stub on http://127.0.0.1:{port}/, releases from {releases}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Listen(int port, Action<HttpListenerContext> handle)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var ctx = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => handle(ctx));
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        public static void Serve(HttpListenerContext ctx, string releases)
        {
            var req = ctx.Request;
            string origin = req.Url.GetLeftPart(UriPartial.Authority);
            object body;
            int status = 200;
            switch (req.HttpMethod + " " + req.Url.AbsolutePath)
            {
                case "POST /api/platform/pos/activate":
                    status = 401;
                    body = new { error = "Activation refused.", hint = "This licence server stand-in activates no device." };
                    break;
                case "POST /api/platform/pos/heartbeat":
                case "POST /api/platform/pos/deactivate":
                    status = 401;
                    body = new { error = "Device activation not recognised." };
                    break;
                case "POST /api/pos-app/verify-access":
                    status = 403;
                    body = new { error = "Access code not accepted." };
                    break;
                case "POST /api/pos-app/check-subscription":
                    status = 403;
                    body = new { error = "Licence key not recognised." };
                    break;
                case "GET /api/pos-app/check-update":
                    string newest = Newest(releases);
                    if (newest == null || CompareVersions(VersionOf(newest), req.QueryString["version"] ?? "") <= 0)
                    {
                        body = new { update_available = false };
                        break;
                    }
                    string notes = Path.ChangeExtension(newest, ".txt");
                    body = new
                    {
                        update_available = true,
                        latest_version = VersionOf(newest),
                        download_url = origin + "/downloads/" + Path.GetFileName(newest),
                        sha256 = Sha256(newest),
                        size_bytes = new FileInfo(newest).Length,
                        changelog = File.Exists(notes) ? File.ReadAllLines(notes).Where(l => l.Trim().Length > 0).ToArray() : new string[0]
                    };
                    break;
                case "GET /downloads/pos-update-manifest.json":
                    newest = Newest(releases);
                    body = new { files = newest == null ? new object[0] : new object[] { new { name = Path.GetFileName(newest), sha256 = Sha256(newest), sizeBytes = new FileInfo(newest).Length } } };
                    break;
                default:
                    string file = Path.Combine(releases, Path.GetFileName(req.Url.AbsolutePath));
                    if (req.HttpMethod == "GET" && req.Url.AbsolutePath.StartsWith("/downloads/" + Prefix) && File.Exists(file))
                    {
                        Reply(ctx, 200, "application/octet-stream", File.ReadAllBytes(file));
                        return;
                    }
                    status = 404;
                    body = new { error = "not found" };
                    break;
            }
            Reply(ctx, status, "application/json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)));
        }

        private static void Reply(HttpListenerContext ctx, int status, string type, byte[] data)
        {
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.KeepAlive = false;
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        private static string Newest(string releases) => Directory.Exists(releases)
            ? Directory.GetFiles(releases, Prefix + "*.exe").OrderByDescending(VersionOf, Comparer<string>.Create(CompareVersions)).FirstOrDefault()
            : null;

        private static string VersionOf(string installer) => Path.GetFileNameWithoutExtension(installer).Substring(Prefix.Length);

        // Versions compared number by number; a missing or non-numeric part counts as 0.
        private static int CompareVersions(string a, string b)
        {
            var x = a.Split('.');
            var y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length && int.TryParse(x[i], out var m) ? m : 0;
                int q = i < y.Length && int.TryParse(y[i], out var n) ? n : 0;
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        private static string Sha256(string file)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }
}
