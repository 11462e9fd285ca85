/*
 * Tests the main window against the cloud stub. Each test opens the window through Open, which
 * writes a config with a licence key and pumps until the web view has a source. The tests then
 * drive menus and check what the window produced: text captured from standard output, message
 * boxes recorded by Ui, and the status strip. Update tests either put an installer in the stub's
 * releases folder with Cloud.Release or replace the stub with Cloud.Fake answers. They set
 * Ui.Answer to Yes so that the update prompt is accepted.
 */
using Microsoft.Web.WebView2.WinForms;

namespace TorlaRia.Tests;

[Collection("app")]
public class MainFormTests
{
    public MainFormTests(Cloud _) => Cloud.Reset();

    // The main window with a stored licence key, once its web view has navigated.
    private static MainForm Open(string config = "{\"LicenseKey\":\"KEY-1\"}")
    {
        Cloud.Write("config.json", config);
        var form = new MainForm();
        form.Show();
        // The web view's Text holds its page address, so a non-empty Text shows that navigation
        // has started.
        Ui.Pump(() => Ui.Find<WebView2>(form, w => w.Text != "") != null);
        return form;
    }

    /// <summary>
    /// Joins the texts of all status items with spaces, so tests can match a prefix such as "●
    /// Offline | Subscription: ...".
    /// </summary>
    private static string Status(Form form) =>
        string.Join(" ", Ui.Find<StatusStrip>(form, s => true).Items.Cast<ToolStripItem>().Select(i => i.Text));

    [Fact]
    public void WebViewHostsThePageAndRevealsTheWindow() => Ui.Run(() =>
    {
        var form = Open();
        Assert.True(form.ShowInTaskbar); // revealed by the navigation, not the 4 s safety net
        var web = Ui.Find<WebView2>(form, w => true);
        Assert.Contains("/pos.html?app=desktop&v=1.10.4", web.Text);
        Assert.EndsWith(" TorlaRia/1.10.4", web.CoreWebView2.Settings.UserAgent);
        Assert.True(Directory.Exists(Path.Combine(Cloud.AppData, "WebView2Data")));
        // Host object registrations and scripts are checked through standard output, which Ui.Run
        // collects in Ui.Output.
        Assert.Contains("host object: posHost = TorlaRia.PosHost", Ui.Output.ToString());
        Ui.Pump(() => form.Opacity >= 1);
    });

    [Fact]
    public void MenusHandThePageItsView() => Ui.Run(() =>
    {
        var form = Open();
        Ui.Menu(form, "Sale History").PerformClick();
        Assert.Contains("script: if(typeof showView==='function') showView('history');", Ui.Output.ToString());
        Assert.Equal(Keys.Control | Keys.N, Ui.Menu(form, "New Sale (Ctrl+N)").ShortcutKeys);
        Ui.Menu(form, "Exit").PerformClick();
        Assert.True(form.IsDisposed);
    });

    [Fact]
    public void PlanFeaturesGateTheirViews() => Ui.Run(() =>
    {
        // The plan lists only sales_analytics, so Analytics opens its view while Inventory shows a
        // lock and an upgrade message instead of a showView call. ApplyMeta loads the meta file
        // before the window is built.
        Cloud.Activated(features: "[\"sales_analytics\"]");
        TeltadorLicense.ApplyMeta();
        var form = Open();
        Ui.Menu(form, "Analytics").PerformClick();
        Assert.Contains("showView('reports')", Ui.Output.ToString());
        Assert.Equal("Inventory  🔒", Ui.Menu(form, "Inventory").Text);
        Ui.Menu(form, "Inventory").PerformClick();
        Assert.Equal("Upgrade required: Inventory is not included in your Basic plan.\n\nUpgrade your TORLARIA subscription to unlock it.", Ui.Messages.Single());
        Assert.DoesNotContain("showView('inventory')", Ui.Output.ToString());
    });

    [Fact]
    public void HelpMenuShowsAbout() => Ui.Run(() =>
    {
        var form = Open();
        // Single requires that, of these five items, only About raises a message box.
        foreach (var link in new[] { "Visit", "Manage subscription", "Documentation", "Email support", "About" })
            Ui.Menu(form, link).PerformClick();
        Assert.StartsWith("About TORLARIA: TORLARIA v1.10.4", Ui.Messages.Single());
    });

    [Fact]
    public void RefusedAccessCodeClosesWithoutAKey() => Ui.Run(() =>
    {
        // Fills the licence-key dialog once with a code that the stub's verify-access refuses. The
        // DialogResult check stops later timer ticks from filling it again. The window must then
        // close with one message and write no config.
        Ui.OnForm = f =>
        {
            if (!(f is ActivationForm) || f.DialogResult != DialogResult.None) return false;
            Ui.Fill(f, "owner@shop.example", "CODE-1").PerformClick();
            return true;
        };
        var form = new MainForm();
        form.Show();
        Ui.Pump(() => form.IsDisposed);
        Assert.Equal("TORLARIA: Activation failed: {\"error\":\"Access code not accepted.\"}", Ui.Messages.Single());
        Assert.False(File.Exists(Path.Combine(Cloud.AppData, "config.json")));
    });

    [Fact]
    public void SubscriptionStatusOnlineAndFromTheCache() => Ui.Run(() =>
    {
        var form = Open();
        // Waits for the first subscription check; the stub refuses it, which leaves the status
        // unknown while the connection reads Online.
        Ui.Pump(() => Status(form).Contains("unknown"));
        Assert.StartsWith("● Online", Status(form));
        // With every connection aborted, the status comes from the cached LastStatus and
        // LastCheck. A check 2 days old shows the grace period, one 8 days old shows EXPIRED, and
        // the window stays open in both cases.
        Cloud.Use(Cloud.Dropped);
        foreach (var (daysAgo, status) in new[] { (2, "grace period - renew soon"), (8, "EXPIRED") })
        {
            form = Open($"{{\"LicenseKey\":\"KEY-1\",\"LastStatus\":\"grace\",\"LastCheck\":\"{DateTime.UtcNow.AddDays(-daysAgo):o}\"}}");
            Ui.Pump(() => Status(form).StartsWith("● Offline | Subscription: " + status));
            Assert.False(form.IsDisposed);
        }
    });

    [Fact]
    public void UpdateCheckSaysWhenCurrent() => Ui.Run(() =>
    {
        var form = Open();
        Ui.Menu(form, "Check for updates").PerformClick();
        Ui.Pump(() => Ui.Messages.Contains(": You're on the latest version (1.10.4)."));
    });

    [Fact]
    public void UpdateIsDownloadedCheckedAndLaunched() => Ui.Run(() =>
    {
        // Release 1.10.6 is newer than 1.10.4, so the prompt lists the changelog lines prefixed "-
        // ". The launch fails here, but the installer saved in the temp folder must hash to the
        // release's sha.
        string sha = Cloud.Release("1.10.6", "Faster receipts\n");
        Ui.Answer = DialogResult.Yes;
        Open();
        Ui.Pump(() => Ui.Messages.Any(m => m.StartsWith("Update: Could not launch installer")));
        Assert.Contains("Latest:  1.10.6" + Environment.NewLine + Environment.NewLine + "- Faster receipts", Ui.Messages[0]);
        Assert.Equal(sha, Cloud.Sha256(File.ReadAllBytes(Cloud.Installer("1.10.6"))));
    });

    [Fact]
    public void UpdateWithWrongSizeOrShaIsDiscarded() => Ui.Run(() =>
    {
        Ui.Answer = DialogResult.Yes;
        // "installer bytes" is 15 bytes long. First, check-update claims 3 bytes, so the size
        // check fails. Next, a size of 15 passes, but the manifest sha "00ff" fails the integrity
        // check. Last, with no sha anywhere, the check fails before any download.
        Cloud.Fake(sha: "", size: 3, manifestSha: "00ff"); // sha from the manifest
        Open();
        Ui.Pump(() => Ui.Messages.Any(m => m.StartsWith("Update: Download size mismatch. Got 15 bytes, expected 3.")) && !File.Exists(Cloud.Installer("9.0.0")));
        Cloud.Fake(sha: "", size: 15, manifestSha: "00ff");
        Open();
        Ui.Pump(() => Ui.Messages.Any(m => m.StartsWith("Update: Downloaded file failed integrity check.")) && !File.Exists(Cloud.Installer("9.0.0")));
        Cloud.Fake(sha: "", size: 15); // no sha anywhere: nothing is fetched or launched
        Open();
        Ui.Pump(() => Ui.Messages.Any(m => m.StartsWith("TORLARIA: Update check failed: no checksum was given for 9.0.0")));
        Assert.False(File.Exists(Cloud.Installer("9.0.0")));
    });
}
