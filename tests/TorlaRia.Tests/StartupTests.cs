namespace TorlaRia.Tests;

public class StartupTests
{
    [Fact]
    public void SplashFadesInShowingItsStatus() => Ui.Run(() =>
    {
        var splash = new SplashForm("1.10.4", "Starting up");
        splash.Show();
        var status = Ui.Find<Label>(splash, l => true);
        Assert.Equal("Starting up...", status.Text);
        Ui.Pump(() => splash.Opacity >= 1);
        splash.SetStatus("Checking subscription");
        Assert.StartsWith("Checking subscription", status.Text);
        splash.Close();
        Assert.True(splash.IsDisposed);
    });

    [Fact]
    public void DeviceActivationAsksForBothFields() => Ui.Run(() =>
    {
        var form = new TeltadorActivationForm();
        form.Show();
        Ui.Find<TextBox>(form, t => !t.UseSystemPasswordChar).Text = "owner@shop.example";
        Ui.Find<Button>(form, b => b.Text == "Activate this device").PerformClick();
        Assert.NotNull(Ui.Find<Label>(form, l => l.Text == "Email and password are required."));
        Assert.False(form.ActivationSucceeded);
        Assert.False(TeltadorLicense.HasActivation());
    });

    [Fact]
    public void LicenceKeyDialogAsksForEmailAndCode() => Ui.Run(() =>
    {
        var form = new ActivationForm("http://127.0.0.1");
        form.Show();
        var fields = new List<TextBox>();
        Ui.Find<TextBox>(form, t => { fields.Add(t); return false; });
        var activate = Ui.Find<Button>(form, b => b.Text == "Activate");
        fields[0].Text = "owner@shop.example";
        activate.PerformClick();
        Assert.NotNull(Ui.Find<Label>(form, l => l.Text == "Email and access code are required."));
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        fields[1].Text = " CODE-1 ";
        activate.PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(("owner@shop.example", "CODE-1"), (form.Email, form.Code));
    });
}
