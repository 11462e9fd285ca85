using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TorlaRia.Stubs;

namespace TorlaRia.Tests;

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<Cloud> { }

// Points both origins at the cloud stub on a free local port, serving its own releases folder;
// a test may take the stub offline or answer in its place. Holds the app's local files too.
public class Cloud
{
    /// <summary>
    /// A unique temp folder keeps concurrent runs from sharing releases.
    /// </summary>
    public static readonly string Releases = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "torlaria-releases-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// This is the same folder the app uses for backups and licence files, and Reset deletes it.
    /// </summary>
    public static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaRia");
    public static readonly Action<HttpListenerContext> Stub = ctx => CloudStub.Serve(ctx, Releases);
    public static readonly Action<HttpListenerContext> Dropped = ctx => ctx.Response.Abort(); // no network
    private static int _port;
    private static HttpListener _listener;

    public Cloud()
    {
        // Port 0 lets the OS pick a free port. The probe is stopped so the stub can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("TORLARIA_CLOUD_URL", $"http://127.0.0.1:{_port}");
        Environment.SetEnvironmentVariable("TORLARIA_VENDOR_URL", $"http://127.0.0.1:{_port}");
    }

    // Serves with the stub, with a test's own answers, or (null) not at all. Answers come after
    // 300 ms: the main window's reveal recreates its handle, and a background Invoke then is lost.
    public static void Use(Action<HttpListenerContext> handle)
    {
        _listener?.Close();
        // The old listener is closed first because the new one binds the same port. With null, the
        // port stays closed and requests fail as if there were no network.
        _listener = handle == null ? null : CloudStub.Listen(_port, ctx => { Thread.Sleep(300); handle(ctx); });
    }

    public static void Reset()
    {
        Use(Stub);
        if (Directory.Exists(AppData)) Directory.Delete(AppData, true);
        // Installers the app downloaded into the temp folder are removed too.
        foreach (var f in Directory.GetFiles(Releases).Concat(Directory.GetFiles(Path.GetTempPath(), "TORLARIA-Setup-*"))) File.Delete(f);
    }

    public static string Release(string version, string changelog = "")
    {
        // The random 16-byte GUID prefix gives each release its own hash: 16 + 150000 = 150016
        // bytes.
        var data = Guid.NewGuid().ToByteArray().Concat(new byte[150000]).ToArray();
        File.WriteAllBytes(Path.Combine(Releases, $"TORLARIA-Setup-{version}.exe"), data);
        File.WriteAllText(Path.Combine(Releases, $"TORLARIA-Setup-{version}.txt"), changelog);
        return Sha256(data);
    }

    public static string Sha256(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant();

    public static string Installer(string version) => Path.Combine(Path.GetTempPath(), $"TORLARIA-Setup-{version}.exe");

    public static void Write(string relative, string text)
    {
        var path = Path.Combine(AppData, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    // A stored activation token (behind the licence gate: the stub refuses it) and its meta.
    public static void Activated(double daysSinceHeartbeat = 0, int graceDays = 0, string features = "[]")
    {
        Directory.CreateDirectory(Path.Combine(AppData, "License"));
        // The token is encrypted with DPAPI for the current user, so only the same Windows user
        // can read it.
        File.WriteAllBytes(Path.Combine(AppData, "License", "act.bin"),
            ProtectedData.Protect(Encoding.UTF8.GetBytes("token-1"), null, DataProtectionScope.CurrentUser));
        // LastHeartbeat is set the given number of days in the past: 8 gives a heartbeat eight
        // days ago.
        Write("License/meta.json", $"{{\"Tier\":\"basic\",\"Features\":{features},\"GracePeriodDays\":{graceDays},\"LastHeartbeat\":\"{DateTime.UtcNow.AddDays(-daysSinceHeartbeat):o}\"}}");
    }

    // Answers once like check-update, manifest and download would, with the given sha and size.
    public static void Fake(string sha, long size, string manifestSha = "") => Use(ctx =>
    {
        var path = ctx.Request.Url.AbsolutePath;
        // Any path other than check-update or the manifest gets the literal "installer bytes" (15
        // bytes), whatever size was announced.
        var body = path.EndsWith("check-update")
            ? $"{{\"update_available\":true,\"latest_version\":\"9.0.0\",\"download_url\":\"http://127.0.0.1:{_port}/dl\",\"sha256\":\"{sha}\",\"size_bytes\":{size}}}"
            : path.EndsWith("manifest.json") ? $"{{\"files\":[{{\"sha256\":\"{manifestSha}\",\"sizeBytes\":0}}]}}" : "installer bytes";
        var data = Encoding.UTF8.GetBytes(body);
        ctx.Response.OutputStream.Write(data, 0, data.Length);
        ctx.Response.Close();
    });
}
