/*
 * Tests the device activation dialog, the licence-key dialog and the stored device licence. The UI
 * tests run through Ui.Run and type into the forms with Ui.Fill. The licence tests call
 * TeltadorLicense directly after Cloud.Activated has written a token and its meta file.
 */
namespace TorlaRia.Tests;

/// <summary>
/// The "app" collection shares one Cloud fixture, and with it the port and the two URL environment
/// variables, with the other test classes.
/// </summary>
[Collection("app")]
public class ActivationTests
{
    /// <summary>
    /// This runs before every test, so each test starts with the stub serving and no local licence
    /// or config files.
    /// </summary>
    public ActivationTests(Cloud _) => Cloud.Reset();

    [Fact]
    public void DeviceActivationAsksForBothFields() => Ui.Run(() =>
    {
        var form = new TeltadorActivationForm();
        form.Show();
        Ui.Fill(form, "owner@shop.example", "").PerformClick();
        Assert.NotNull(Ui.Find<Label>(form, l => l.Text == "Email and password are required."));
        Assert.False(form.ActivationSucceeded);
    });

    [Fact]
    public void RefusedDeviceActivationShowsErrorAndHintAndSavesNothing() => Ui.Run(() =>
    {
        var form = new TeltadorActivationForm();
        form.Show();
        Ui.Fill(form, "owner@shop.example", "wrong").PerformClick();
        // The refusal arrives after the request completes, so the test pumps until the label shows
        // the stub's error and hint joined by a space.
        Ui.Pump(() => Ui.Find<Label>(form, l => l.Text == "Activation refused. This licence server stand-in activates no device.") != null);
        Assert.False(form.ActivationSucceeded);
        Assert.False(TeltadorLicense.HasActivation());
        Assert.False(Directory.Exists(Path.Combine(Cloud.AppData, "License")));
    });

    [Fact]
    public void LicenceKeyDialogAsksForEmailAndCode() => Ui.Run(() =>
    {
        var form = new ActivationForm("http://127.0.0.1");
        form.Show();
        var activate = Ui.Fill(form, "owner@shop.example", "");
        activate.PerformClick();
        Assert.NotNull(Ui.Find<Label>(form, l => l.Text == "Email and access code are required."));
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        // The code's surrounding spaces must be trimmed, giving "CODE-1".
        Ui.Fill(form, "owner@shop.example", " CODE-1 ");
        activate.PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(("owner@shop.example", "CODE-1"), (form.Email, form.Code));
    });

    [Fact]
    public void RefusedHeartbeatDeletesTheToken()
    {
        Cloud.Activated();
        // The stub answers the heartbeat with 401 and "Device activation not recognised.", and the
        // gate must then fail and delete the stored token.
        Assert.False(TeltadorLicense.EnsureLicenseAsync().GetAwaiter().GetResult());
        Assert.Equal("Device activation not recognised.", TeltadorLicense.LastError);
        Assert.False(TeltadorLicense.HasActivation());
    }

    [Fact]
    public void OfflineGateAllowsOnlyWithinTheGracePeriod()
    {
        Cloud.Use(null);
        // Each case is (days since the last heartbeat, grace days, expected result), checked with
        // no server answering. With no grace, 6 days passes and 8 fails; with 10 grace days, 8
        // passes and 11 fails. The token survives every offline check.
        foreach (var (days, grace, allowed) in new[] { (6.0, 0, true), (8.0, 0, false), (8.0, 10, true), (11.0, 10, false) })
        {
            Cloud.Activated(days, grace);
            Assert.Equal(allowed, TeltadorLicense.EnsureLicenseAsync().GetAwaiter().GetResult());
            Assert.True(TeltadorLicense.HasActivation());
        }
    }

    [Fact]
    public void DeactivateClearsTokenAndMeta()
    {
        Cloud.Activated();
        TeltadorLicense.DeactivateAsync().GetAwaiter().GetResult();
        Assert.False(TeltadorLicense.HasActivation());
        Assert.False(File.Exists(Path.Combine(Cloud.AppData, "License", "meta.json")));
    }
}
