using System;
using System.Windows.Forms;

namespace TorlaRia
{
    static class Program
    {
        public const string AppVersion = "1.10.4";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var splash = new SplashForm(AppVersion, "Starting up");
            splash.Show();
            // DoEvents lets the splash paint before the blocking update check starts.
            Application.DoEvents();

            bool updated = PreActivationUpdater.CheckAndInstallIfAvailable(AppVersion);
            // When an update was installed, this process exits without opening the app.
            if (updated) { splash.Close(); return; }

            splash.Close();

            // ── Activation gate ──────────────────────────────────────────
            // First run: no activation token on disk → activate this device.
            if (!TeltadorLicense.HasActivation())
            {
                var act = new TeltadorActivationForm();
                if (act.ShowDialog() != DialogResult.OK || !act.ActivationSucceeded)
                    return; // user cancelled — exit cleanly
            }
            splash.Close();

            // ── License heartbeat gate ───────────────────────────────────
            // Revoked/expired/suspended tenants get locked out here.
            // No internet? Cached license works for the grace period then locks.
            bool licenseOk = System.Threading.Tasks.Task.Run(async () => await TeltadorLicense.EnsureLicenseAsync()).GetAwaiter().GetResult();
            // The licence check above runs on a pool thread and is waited on here, so its awaits
            // never need this UI thread.
            if (!licenseOk)
            {
                string reason = (TeltadorLicense.LastError ?? "license invalid");
                var lockout = new TeltadorLockoutForm("Your POS license could not be verified: " + reason);
                var r = lockout.ShowDialog();
                // Only Retry continues into the app after a failed check; any other close exits.
                if (r != DialogResult.Retry) return;
            }

            var main = new MainForm(splash);
            // The heartbeat timer is started before the message loop runs.
            TeltadorLicense.StartHeartbeatTimer(main);
            Application.Run(main);
        }
    }
}
