/*
 * Tests program start by invoking the app's entry point on the shared UI thread. Ui.OnForm catches
 * the dialog each scenario expects and answers or closes it, so the program ends and Start
 * returns. Licence state comes from Cloud.Activated and Cloud.Write, and the network comes from
 * Cloud.Use. The last two tests call PreActivationUpdater directly, against the stub or
 * Cloud.Fake.
 */
using System.Collections;
using System.Reflection;

namespace TorlaRia.Tests;

[Collection("app")]
public class StartupTests
{
    public StartupTests(Cloud _) => Cloud.Reset();

    /// <summary>
    /// A null argument array works only because the entry point takes no parameters.
    /// </summary>
    private static void Start() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);

    [Fact]
    public void SplashFadesInShowingItsStatus() => Ui.Run(() =>
    {
        var splash = new SplashForm("1.10.4", "Starting up");
        splash.Show();
        var status = Ui.Find<Label>(splash, l => true);
        // The splash adds "..." to the status it is given.
        Assert.Equal("Starting up...", status.Text);
        Ui.Pump(() => splash.Opacity >= 1);
        splash.SetStatus("Checking subscription");
        Assert.StartsWith("Checking subscription", status.Text);
    });

    [Fact]
    public void FirstStartAsksForDeviceActivationAndCancelEnds() => Ui.Run(() =>
    {
        string seen = null;
        Ui.OnForm = f =>
        {
            // Cancelling the first dialog must end start-up with no message box at all.
            if (!(f is TeltadorActivationForm)) return false;
            seen = f.Text;
            f.DialogResult = DialogResult.Cancel;
            return true;
        };
        Start();
        Assert.Equal("Activate TORLARIA", seen);
        Assert.Empty(Ui.Messages);
    });

    [Fact]
    public void RefusedTokenLocksOutWithReasonAndDeviceId() => Ui.Run(() =>
    {
        Cloud.Activated();
        string texts = null;
        Ui.OnForm = f =>
        {
            if (!(f is TeltadorLockoutForm)) return false;
            texts = Ui.Texts(f);
            Ui.Find<Button>(f, b => b.Text == "Exit").PerformClick();
            return true;
        };
        Start();
        Assert.Contains("Your POS license could not be verified: Device activation not recognised.", texts);
        // The lockout screen shows the first 16 characters of the device ID, and the refused token
        // must already be deleted.
        Assert.Contains("Device ID: " + TeltadorLicense.GenerateDeviceId().Substring(0, 16), texts);
        Assert.False(TeltadorLicense.HasActivation());
    });

    [Fact]
    public void RevocationWatchEndsTheProgram() => Ui.Run(() =>
    {
        // A heartbeat 1 day old with connections aborted gets past the gate. Once the window has
        // been revealed, OnForm switches back to the refusing stub and fires the hourly check by
        // hand, and the check must then exit the program.
        Cloud.Activated(daysSinceHeartbeat: 1);
        Cloud.Write("config.json", "{\"LicenseKey\":\"KEY-1\"}");
        Cloud.Use(Cloud.Dropped); // the gate lets the cached licence through
        bool ticked = false;
        CloseReason? closed = null;
        Ui.OnForm = f =>
        {
            if (!(f is MainForm) || !f.ShowInTaskbar || ticked) return false;
            ticked = true;
            f.FormClosing += (_, e) => closed = e.CloseReason;
            Cloud.Use(Cloud.Stub);
            // Fire the hourly watch now: Mono keeps each thread's timers in its X11 message queue.
            var queues = (Hashtable)typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("MessageQueues", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var timers = queues.Values.Cast<object>().SelectMany(q => ((ArrayList)q.GetType().GetField("timer_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(q)).Cast<System.Windows.Forms.Timer>()).ToList();
            foreach (var hourly in timers.Where(t => t.Interval == 60 * 60 * 1000))
                typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hourly, new object[] { EventArgs.Empty });
            return true;
        };
        Start();
        // ApplicationExitCall shows that the window was closed by Application.Exit, not by the
        // user.
        Assert.Equal(CloseReason.ApplicationExitCall, closed);
        Assert.Contains(Ui.Messages, m => m.StartsWith("License Invalid: Your TORLARIA license has been revoked or expired."));
    });

    [Fact]
    public void PreActivationUpdateDownloadsAndChecksTheInstaller() => Ui.Run(() =>
    {
        // The stub offers 1.10.6 over 1.10.4. The updater must show exactly one message and leave
        // an installer whose hash matches the release.
        string sha = Cloud.Release("1.10.6");
        PreActivationUpdater.CheckAndInstallIfAvailable("1.10.4");
        Assert.Contains("TORLARIA Update: Update available: v1.10.6", Ui.Messages.Single());
        Assert.Equal(sha, Cloud.Sha256(File.ReadAllBytes(Cloud.Installer("1.10.6"))));
    });

    [Fact]
    public void PreActivationUpdateGoesOnWithoutAGoodUpdate() => Ui.Run(() =>
    {
        // A wrong checksum and no checksum must both give false with no installer left behind.
        // After that, an equal version (1.10.4 against 1.10.4) and an offline server must also
        // give false, with no message in any case.
        foreach (var sha in new[] { "00ff", "" }) // a wrong checksum, or none
        {
            Cloud.Fake(sha, size: 0);
            Assert.False(PreActivationUpdater.CheckAndInstallIfAvailable("1.10.4"));
            Assert.False(File.Exists(Cloud.Installer("9.0.0")));
        }
        Cloud.Use(Cloud.Stub);
        Cloud.Release("1.10.4");
        Assert.False(PreActivationUpdater.CheckAndInstallIfAvailable("1.10.4"));
        Cloud.Use(null);
        Assert.False(PreActivationUpdater.CheckAndInstallIfAvailable("1.10.4"));
        Assert.Empty(Ui.Messages);
    });
}
