/*
 * Calls PosHost methods directly on the test thread and reads their JSON string results with
 * JsonDocument. The tests cover backups under the app data folder, printing to a printer named
 * PDF, and URL scheme filtering. Cloud.Reset deletes the app data folder before each test, so the
 * backup test starts with no folder at all.
 */
using System.Text.Json;

namespace TorlaRia.Tests;

[Collection("app")]
public class PosHostTests
{
    /// <summary>
    /// xUnit creates a new test class instance for each test, so every test gets a fresh PosHost.
    /// </summary>
    private readonly PosHost _host = new PosHost();
    private static readonly string Backups = Path.Combine(Cloud.AppData, "backups");

    public PosHostTests(Cloud _) => Cloud.Reset();

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void BackupsAreWrittenListedReadAndPruned()
    {
        Assert.Equal("ok", _host.Ping());
        Assert.Equal("no backup folder", Json(_host.ReadLatestBackup()).GetProperty("error").GetString());
        Assert.Equal("[]", _host.ListBackups());

        Directory.CreateDirectory(Backups);
        // An auto backup whose last write time is set 31 days back. Writing today's backup is
        // expected to remove it, leaving one file in the list.
        var old = Path.Combine(Backups, "auto-2020-01-01.json");
        File.WriteAllText(old, "{}");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-31));
        var written = Json(_host.WriteBackup("{\"sales\":[1,2]}"));
        Assert.True(written.GetProperty("ok").GetBoolean());
        Assert.Equal($"auto-{DateTime.UtcNow:yyyy-MM-dd}.json", Path.GetFileName(written.GetProperty("path").GetString()));
        Assert.False(File.Exists(old));

        var list = Json(_host.ListBackups());
        Assert.Equal(Path.GetFileName(written.GetProperty("path").GetString()), list.EnumerateArray().Single().GetProperty("file").GetString());
        Assert.Equal("{\"sales\":[1,2]}", Json(_host.ReadLatestBackup()).GetProperty("data").GetString());
    }

    [Fact]
    public void ReceiptsPrintToTheDefaultPdfPrinter()
    {
        // The machine running this test must have a printer named PDF that is the default and is
        // listed with category "virtual".
        var pdf = Json(_host.ListInstalledPrinters()).EnumerateArray().Single(p => p.GetProperty("name").GetString() == "PDF");
        Assert.Equal("virtual", pdf.GetProperty("category").GetString());
        Assert.True(pdf.GetProperty("isDefault").GetBoolean());
        Assert.Equal("PDF", _host.GetDefaultPrinter());

        // cups-pdf writes into ~/PDF of the user whose job it is
        var home = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).First(f => f[0] == Environment.UserName)[5];
        // The home folder comes from the sixth colon-separated field of the current user's
        // /etc/passwd line, and the folder is created if it is missing.
        var folder = Directory.CreateDirectory(Path.Combine(home, "PDF")).FullName;
        int before = Directory.GetFiles(folder, "*.pdf").Length;
        // 120 lines must come out as exactly 2 pages, so one page holds at least 60 and fewer than
        // 120 lines.
        var receipt = Json(_host.PrintText("PDF", string.Join("\n", Enumerable.Range(1, 120).Select(i => $"Item {i}   1 x 2.50")), 80));
        Assert.True(receipt.GetProperty("ok").GetBoolean());
        Assert.Equal(120, receipt.GetProperty("linesPrinted").GetInt32());
        Assert.Equal(2, receipt.GetProperty("pagesPrinted").GetInt32());
        // The PDF appears after the print call returns, so the test polls every 200 ms, for up to
        // 30 s, for a new file.
        var end = DateTime.Now.AddSeconds(30);
        while (Directory.GetFiles(folder, "*.pdf").Length == before && DateTime.Now < end) Thread.Sleep(200);
        Assert.True(Directory.GetFiles(folder, "*.pdf").Length > before);

        // An unknown printer gives ok false rather than an exception.
        Assert.False(Json(_host.PrintText("No Such Printer", "x", 80)).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void OpenUrlRefusesAnEmptyUrlOrOtherSchemes()
    {
        Assert.Equal("no url", Json(_host.OpenUrl("")).GetProperty("error").GetString());
        // A non-empty URL with the file scheme is refused with its own error.
        Assert.Equal("scheme not allowed", Json(_host.OpenUrl("file:///etc/passwd")).GetProperty("error").GetString());
    }
}
