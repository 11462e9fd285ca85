/*
 * Handles device licensing against the cloud service. Activation posts credentials and a hashed
 * machine fingerprint, then stores two things: the returned token, encrypted for the current
 * Windows user, and a JSON file of tenant and user details that ApplyMeta copies into the static
 * properties. Heartbeats send the token as a bearer header. A 401 or 403 wipes both files; other
 * failures fall back to an offline grace window counted from the last successful heartbeat.
 * EnsureLicenseAsync is the launch gate, StartHeartbeatTimer repeats the check hourly, and
 * TeltadorLockoutForm is shown when the gate fails.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorlaRia
{
    public static class TeltadorLicense
    {
        /// <summary>
        /// The base address can be overridden through an environment variable. The three endpoint
        /// strings below are built from it once, when the class is first touched, so changing the
        /// variable afterwards has no effect in a running process.
        /// </summary>
        public static readonly string CLOUD_BASE = Environment.GetEnvironmentVariable("TORLARIA_CLOUD_URL") ?? "https://pos-cloud.example";
        public static readonly string API_ACTIVATE = CLOUD_BASE + "/api/platform/pos/activate";
        public static readonly string API_HEARTBEAT = CLOUD_BASE + "/api/platform/pos/heartbeat";
        public static readonly string API_DEACTIVATE = CLOUD_BASE + "/api/platform/pos/deactivate";

        // Version of THIS desktop app. Stamped into every heartbeat so the cloud
        // can see which build each machine is running.
        public const string APP_VERSION = "1.10.5";

        // Where the activation token + meta live on disk.
        // %LOCALAPPDATA%\TorlaRia\License\ (per-user).
        private static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorlaRia", "License");
        /// <summary>
        /// The token file holds DPAPI ciphertext, while the meta file is plain JSON. DeleteToken
        /// removes both together.
        /// </summary>
        private static readonly string TokenFile = Path.Combine(DataDir, "act.bin");
        private static readonly string MetaFile = Path.Combine(DataDir, "meta.json");

        /// <summary>
        /// One client is shared by every call in this class, each with a 15-second timeout. The
        /// updater creates its own client.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Used when meta is absent or unreadable, and when a stored grace value is zero or
        /// negative.
        /// </summary>
        public const int DEFAULT_GRACE_DAYS = 7;

        // ── Public state ────────────────────────────────────────────────────
        public static string TenantSlug { get; private set; } = "";
        /// <summary>
        /// These properties, like TenantSlug above, are filled only by ApplyMeta from the meta
        /// file. They keep their defaults until it runs.
        /// </summary>
        public static string CompanyName { get; private set; } = "";
        public static string UserEmail { get; private set; } = "";
        public static string UserName { get; private set; } = "";
        /// <summary>
        /// Both here and in ApplyMeta, a missing role becomes "cashier".
        /// </summary>
        public static string PosRole { get; private set; } = "cashier";
        public static string Tier { get; private set; } = "";
        /// <summary>
        /// Never null once ApplyMeta has run, because a null list from meta is replaced by an empty
        /// array.
        /// </summary>
        public static string[] Features { get; private set; } = new string[0];
        public static DateTime? LastHeartbeat { get; private set; }
        /// <summary>
        /// Set by EnsureLicenseAsync to the heartbeat message for every outcome, so it reads
        /// "License valid" after a successful check.
        /// </summary>
        public static string LastError { get; private set; } = "";

        // Check if this tenant has access to a feature flag.
        public static bool HasFeature(string key)
        {
            // Exact, case-sensitive match against the cached list. An empty list denies every key.
            return Array.IndexOf(Features, key) >= 0;
        }

        // ── Meta (persisted alongside the token) ────────────────────────────
        private class Meta
        {
            /// <summary>
            /// Serialized with default System.Text.Json settings, so the JSON property names are
            /// exactly these C# names.
            /// </summary>
            public string TenantSlug { get; set; }
            public string CompanyName { get; set; }
            public string UserEmail { get; set; }
            public string UserName { get; set; }
            public string PosRole { get; set; }
            public string Tier { get; set; }
            public string[] Features { get; set; }
            /// <summary>
            /// Set to UtcNow on activation and on each successful heartbeat. The grace checks
            /// subtract it from UtcNow.
            /// </summary>
            public DateTime? LastHeartbeat { get; set; }
            /// <summary>
            /// Taken from the server at activation. Heartbeats rewrite the file but keep this
            /// stored value.
            /// </summary>
            public int GracePeriodDays { get; set; }
        }

        /// <summary>
        /// Error is filled only when Ok is false, and TenantSlug and CompanyName only when Ok is
        /// true.
        /// </summary>
        public class ActivationResult
        {
            public bool Ok { get; set; }
            public string Error { get; set; }
            public string TenantSlug { get; set; }
            public string CompanyName { get; set; }
        }

        // ── Live license status check (via heartbeat) ───────────────────────
        public enum HeartbeatResult
        {
            Ok,                    // License valid, advisory applied
            RevokedOrExpired,      // Server rejected / tenant suspended → kick
            NetworkFail,           // Couldn't reach server (offline)
            NoActivation           // Never activated locally
        }

        // ── Storage helpers ─────────────────────────────────────────────────
        public static string GenerateDeviceId()
        {
            // Concatenates up to three machine values with no separator, then hashes them. The id
            // stays the same across runs only as long as those values do.
            var sb = new StringBuilder();
            try
            {
                // Each source sits in its own try block, so a registry or network failure just
                // drops that piece from the fingerprint.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) sb.Append(k.GetValue("MachineGuid", "")); // Windows machine GUID
            }
            catch { }
            try
            {
                // Only the first interface that is up and not loopback contributes its MAC
                // address. Which adapter wins therefore depends on enumeration order and current
                // link state.
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        && ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    { sb.Append(ni.GetPhysicalAddress().ToString()); break; }
            }
            catch { }
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null) sb.Append(k.GetValue("InstallationDate", ""));
            }
            catch { }
            // SHA-256 yields 32 bytes, which become 64 lowercase hex characters. The lockout form
            // displays the first 16 of them.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }

        public static string GetDeviceName()
        {
            // Sent as device_name during activation, e.g. "PC01 - clerk". It is not part of the
            // fingerprint.
            return Environment.MachineName + " - " + Environment.UserName;
        }

        private static void SaveToken(string token)
        {
            // Creating the directory is a no-op if it already exists, so a first save works on a
            // fresh profile.
            Directory.CreateDirectory(DataDir);
            // DPAPI-protect the token at rest. Scope is the current user.
            byte[] plain = Encoding.UTF8.GetBytes(token);
            // With CurrentUser scope, only the same Windows account can decrypt the token. Another
            // user on the same machine will appear never to have activated.
            byte[] cipher = System.Security.Cryptography.ProtectedData.Protect(plain, null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(TokenFile, cipher);
        }

        private static string LoadToken()
        {
            // A missing file and a failed decryption both return null, and HasActivation treats
            // either as never activated.
            if (!File.Exists(TokenFile)) return null;
            try
            {
                byte[] cipher = File.ReadAllBytes(TokenFile);
                byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(cipher, null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return null; }
        }

        private static void DeleteToken()
        {
            // Deleting meta too means ApplyMeta falls back to defaults, and the grace check has no
            // heartbeat left to count from.
            try { if (File.Exists(TokenFile)) File.Delete(TokenFile); } catch { }
            try { if (File.Exists(MetaFile)) File.Delete(MetaFile); } catch { }
        }

        private static void SaveMeta(Meta m)
        {
            Directory.CreateDirectory(DataDir);
            // Rewrites the whole file on every save.
            File.WriteAllText(MetaFile, JsonSerializer.Serialize(m));
        }

        private static Meta LoadMeta()
        {
            // Without a file, every string is null (ApplyMeta turns these into defaults) and there
            // is no LastHeartbeat, so no offline grace applies.
            if (!File.Exists(MetaFile)) return new Meta { GracePeriodDays = DEFAULT_GRACE_DAYS };
            try { return JsonSerializer.Deserialize<Meta>(File.ReadAllText(MetaFile)); }
            catch { return new Meta { GracePeriodDays = DEFAULT_GRACE_DAYS }; }
        }

        public static bool HasActivation()
        {
            // Decrypts the token rather than only checking that the file exists.
            return LoadToken() != null;
        }

        // Load cached metadata (tenant/user). Idempotent — call on app start.
        public static void ApplyMeta()
        {
            // Reads the file again on every call, so the properties always reflect the latest
            // SaveMeta.
            Meta m = LoadMeta();
            TenantSlug = m.TenantSlug ?? "";
            CompanyName = m.CompanyName ?? "";
            UserEmail = m.UserEmail ?? "";
            UserName = m.UserName ?? "";
            PosRole = m.PosRole ?? "cashier";
            Tier = m.Tier ?? "";
            Features = m.Features ?? new string[0];
            LastHeartbeat = m.LastHeartbeat;
        }

        /// <summary>
        /// Reads license.features from the response. A missing license object, a features value
        /// that is not an array, or a non-string element ends in an empty array.
        /// </summary>
        private static string[] ParseFeatures(JsonElement doc)
        {
            try
            {
                JsonElement lic = doc.GetProperty("license");
                JsonElement elementFeatures;
                if (lic.TryGetProperty("features", out elementFeatures) && elementFeatures.ValueKind == JsonValueKind.Array)
                {
                    var list = new System.Collections.Generic.List<string>();
                    foreach (JsonElement e in elementFeatures.EnumerateArray()) list.Add(e.GetString());
                    return list.ToArray();
                }
            }
            catch { }
            return new string[0];
        }

        // ── Activation call ──────────────────────────────────────────────────
        public static async Task<ActivationResult> ActivateAsync(string email, string password)
        {
            try
            {
                // This is the same fingerprint the heartbeat sends later.
                string deviceId = GenerateDeviceId();
                string deviceName = GetDeviceName();
                var body = JsonSerializer.Serialize(new {
                    email = email,
                    password = password,
                    device_id = deviceId,
                    device_name = deviceName,
                    app_version = APP_VERSION
                });
                var req = new HttpRequestMessage(HttpMethod.Post, API_ACTIVATE);
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                HttpResponseMessage res = await Http.SendAsync(req);
                string raw = await res.Content.ReadAsStringAsync();
                // The message comes from the error field plus an optional hint, e.g. error "Bad
                // password" with hint "Try again" gives "Bad password Try again". A missing error
                // field gives "HTTP 401". A body that cannot be parsed gives "Activation failed: "
                // followed by the raw body.
                if (!res.IsSuccessStatusCode)
                {
                    try
                    {
                        var err = JsonSerializer.Deserialize<JsonElement>(raw);
                        JsonElement elementErr, elementHint;
                        string msg = err.TryGetProperty("error", out elementErr) ? elementErr.GetString() : ("HTTP " + ((int)res.StatusCode));
                        string hint = err.TryGetProperty("hint", out elementHint) ? (" " + elementHint.GetString()) : "";
                        return new ActivationResult { Ok = false, Error = msg + hint };
                    }
                    catch { return new ActivationResult { Ok = false, Error = "Activation failed: " + raw }; }
                }
                var doc = JsonSerializer.Deserialize<JsonElement>(raw);
                JsonElement elementTok = doc.GetProperty("activation_token");
                string token = elementTok.GetString();
                // The token is stored first, then the profile fields below are read. A missing
                // field there throws into the catch at the end.
                SaveToken(token);

            // Every field here uses GetProperty, so tenant_slug, company_name, user.email,
            // user.name, user.pos_role, license.tier and license.grace_period_days are all
            // required. Only features is optional.
            Meta m = new Meta();
            elementTok = doc.GetProperty("tenant_slug"); m.TenantSlug = elementTok.GetString();
            elementTok = doc.GetProperty("company_name"); m.CompanyName = elementTok.GetString();
            elementTok = doc.GetProperty("user"); elementTok = elementTok.GetProperty("email"); m.UserEmail = elementTok.GetString();
            elementTok = doc.GetProperty("user"); elementTok = elementTok.GetProperty("name"); m.UserName = elementTok.GetString();
            elementTok = doc.GetProperty("user"); elementTok = elementTok.GetProperty("pos_role"); m.PosRole = elementTok.GetString();
            elementTok = doc.GetProperty("license"); elementTok = elementTok.GetProperty("tier"); m.Tier = elementTok.GetString();
            m.Features = ParseFeatures(doc);
                // Activation counts as a heartbeat, so the offline grace window starts now.
                m.LastHeartbeat = DateTime.UtcNow;
                elementTok = doc.GetProperty("license"); elementTok = elementTok.GetProperty("grace_period_days");
                m.GracePeriodDays = elementTok.GetInt32();
                SaveMeta(m);
                // Copies the freshly saved meta into the public properties.
                ApplyMeta();

                return new ActivationResult {
                    Ok = true,
                    TenantSlug = m.TenantSlug,
                    CompanyName = m.CompanyName
                };
            }
            catch (Exception ex)
            {
                // Any exception, whether from the network or from reading a success body, is
                // reported with this prefix plus its message.
                return new ActivationResult { Ok = false, Error = "Cannot reach activation server: " + ex.Message };
            }
        }

        // ── Heartbeat call (live revocation check) ──────────────────────────
        public static async Task<(HeartbeatResult, string)> HeartbeatAsync()
        {
            // A missing or undecryptable token returns without any network call.
            string token = LoadToken();
            if (token == null) return (HeartbeatResult.NoActivation, "No activation token");
            try
            {
                string body = JsonSerializer.Serialize(new { device_id = GenerateDeviceId(), app_version = APP_VERSION });
                var req = new HttpRequestMessage(HttpMethod.Post, API_HEARTBEAT);
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                req.Headers.Add("Authorization", "Bearer " + token);
                HttpResponseMessage res = await Http.SendAsync(req);
                string raw = await res.Content.ReadAsStringAsync();
                // Only 401 and 403 count as revocation. Both wipe the token and meta, so the next
                // launch has to go through activation again.
                if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized || res.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    // Token rejected — device revoked, or tenant suspended
                    DeleteToken();
                    try {
                        var err = JsonSerializer.Deserialize<JsonElement>(raw);
                        string msg; JsonElement el;
                        msg = err.TryGetProperty("error", out el) ? el.GetString() : "License invalid";
                        return (HeartbeatResult.RevokedOrExpired, msg);
                    } catch { return (HeartbeatResult.RevokedOrExpired, "License invalid"); }
                }
                // Any other failing status, such as 500, is treated like being offline, so
                // EnsureLicenseAsync falls back to the grace window.
                if (!res.IsSuccessStatusCode) return (HeartbeatResult.NetworkFail, "HTTP " + ((int)res.StatusCode));
                // The success body is not read. Only LastHeartbeat is refreshed, so tier, features
                // and role keep their activation-time values.
                Meta m = LoadMeta();
                m.LastHeartbeat = DateTime.UtcNow;
                SaveMeta(m);
                ApplyMeta();
                return (HeartbeatResult.Ok, "License valid");
            }
            catch (Exception ex)
            {
                // Timeouts and connection errors report the exception message as the reason.
                return (HeartbeatResult.NetworkFail, ex.Message);
            }
        }

        // Are we still within the grace period since the last successful heartbeat?
        public static bool WithinOfflineGrace()
        {
            Meta m = LoadMeta();
            if (!m.LastHeartbeat.HasValue) return false;
            // Example: with grace 7, a heartbeat 6.9 days ago passes. At 7.0 days or more it
            // fails, because the comparison below is strict.
            int grace = m.GracePeriodDays > 0 ? m.GracePeriodDays : DEFAULT_GRACE_DAYS;
            double daysSince = (DateTime.UtcNow - m.LastHeartbeat.Value).TotalDays;
            return daysSince < grace;
        }

        // How many days remain in the offline grace window (0 if past or no heartbeat).
        public static int DaysUntilGraceExpires()
        {
            Meta m = LoadMeta();
            if (!m.LastHeartbeat.HasValue) return 0;
            int grace = m.GracePeriodDays > 0 ? m.GracePeriodDays : DEFAULT_GRACE_DAYS;
            double daysSince = (DateTime.UtcNow - m.LastHeartbeat.Value).TotalDays;
            // Example: grace 7 and 2.3 days since the heartbeat gives floor(4.7) = 4. After 8 days
            // it gives -1, which is clamped to 0.
            int remaining = (int)Math.Floor(grace - daysSince);
            return Math.Max(0, remaining);
        }

        // Top-level gate. Called on app launch. Returns true if app should run.
        public static async Task<bool> EnsureLicenseAsync()
        {
            // Checks for a token before any network call. ApplyMeta then fills the properties from
            // cache, so they are set even when the server cannot be reached.
            if (!HasActivation()) return false;
            ApplyMeta();
            (HeartbeatResult r, string msg) = await HeartbeatAsync();
            // When this method returns false, Program shows this message in the lockout form.
            LastError = msg;
            switch (r)
            {
                case HeartbeatResult.Ok:
                    return true;
                case HeartbeatResult.NetworkFail:
                    // Couldn't reach server — use cached grace period
                    return WithinOfflineGrace();
                // By this point HeartbeatAsync has already deleted the token and meta.
                case HeartbeatResult.RevokedOrExpired:
                    return false;
                case HeartbeatResult.NoActivation:
                    return false;
                default:
                    return false;
            }
        }

        // Best-effort notify the server that this device is no longer running us,
        // then clear local storage.
        public static async Task DeactivateAsync()
        {
            // The request carries no body, and its response and any errors are ignored.
            string token = LoadToken();
            if (token != null)
            {
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Post, API_DEACTIVATE);
                    req.Headers.Add("Authorization", "Bearer " + token);
                    await Http.SendAsync(req);
                }
                catch { }
            }
            // Local files are removed whether or not the server was reached.
            DeleteToken();
        }

        // Run heartbeat every hour in the background. Tell user if revoked.
        public static void StartHeartbeatTimer(Form owner)
        {
            // A WinForms timer ticks on the UI thread. The interval is 3,600,000 ms, so the first
            // check comes one hour after Start.
            var timer = new System.Windows.Forms.Timer { Interval = 60 * 60 * 1000 };
            timer.Tick += async (s, e) =>
            {
                // Network failures and other results are ignored here, so a running app is never
                // closed for being offline. Only a 401 or 403 ends it.
                var (r, _) = await HeartbeatAsync();
                if (r == HeartbeatResult.RevokedOrExpired)
                {
                    // Stopping the timer first keeps any later tick from showing the message
                    // again.
                    timer.Stop();
                    // BeginInvoke queues the message box and the exit onto the owner's UI thread.
                    owner.BeginInvoke((Action)(() => {
                        MessageBox.Show(owner, "Your TORLARIA license has been revoked or expired.\n\nThe application will now close. Contact your platform administrator.", "License Invalid", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Application.Exit();
                    }));
                }
            };
            timer.Start();
        }
    }

    // ── Lockout dialog (revoked or expired without internet) ──────────────
    public class TeltadorLockoutForm : Form
    {
        /// <summary>
        /// Builds the whole layout by hand with absolute positions. The caller reads DialogResult:
        /// Retry after a successful re-activation, Cancel from the Exit button.
        /// </summary>
        public TeltadorLockoutForm(string reason)
        {
            Text = "TORLARIA - License Issue";
            AutoScaleMode = AutoScaleMode.None;
            this.Size = new System.Drawing.Size(800, 600);
            MinimumSize = new System.Drawing.Size(650, 500);
            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new System.Drawing.Font("Segoe UI", 10F);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            this.BackColor = System.Drawing.Color.FromArgb(250, 249, 246);
            this.Font = new System.Drawing.Font("Segoe UI", 10F);

            // A header strip docked to the top holds the title and version labels.
            var header = new Panel { Dock = DockStyle.Top, Height = 90, BackColor = System.Drawing.Color.FromArgb(153, 27, 27) };
            var title = new Label { Text = "License Required", Font = new System.Drawing.Font("Georgia", 18F, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.White, AutoSize = true, Location = new System.Drawing.Point(32, 28) };
            var sub = new Label { Text = "TORLARIA v" + TeltadorLicense.APP_VERSION, Font = new System.Drawing.Font("Segoe UI", 9F), ForeColor = System.Drawing.Color.FromArgb(252, 220, 220), AutoSize = true, Location = new System.Drawing.Point(32, 60) };
            header.Controls.Add(title); header.Controls.Add(sub);
            Controls.Add(header);

            var icon = new Label { Text = "⚠", Font = new System.Drawing.Font("Segoe UI Symbol", 36F), ForeColor = System.Drawing.Color.FromArgb(153, 27, 27), Location = new System.Drawing.Point(32, 110), AutoSize = true };
            Controls.Add(icon);

            // The caller's reason text wraps inside a fixed 380x60 box, so text beyond that area
            // is cut off.
            var msg = new Label {
                Text = reason,
                Location = new System.Drawing.Point(110, 120),
                Size = new System.Drawing.Size(380, 60),
                Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(43, 56, 73)
            };
            Controls.Add(msg);

            var detail = new Label {
                Text = "Your TORLARIA cannot continue without a valid license.\n\nPossible causes:\n  • Your platform admin revoked POS access for this device\n  • Your tenant's subscription has expired\n  • Your tenant has been suspended\n  • The device has been offline beyond the grace period",
                Location = new System.Drawing.Point(32, 200),
                Size = new System.Drawing.Size(470, 130),
                Font = new System.Drawing.Font("Segoe UI", 9.5F),
                ForeColor = System.Drawing.Color.FromArgb(91, 107, 127)
            };
            Controls.Add(detail);

            var btnReactivate = new System.Windows.Forms.Button {
                Text = "Re-activate this device",
                Location = new System.Drawing.Point(32, 340),
                Size = new System.Drawing.Size(220, 40),
                BackColor = System.Drawing.Color.FromArgb(15, 81, 50),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold),
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            btnReactivate.FlatAppearance.BorderSize = 0;
            // Only a completed activation closes this dialog with Retry. Cancelling the activation
            // dialog leaves the lockout open.
            btnReactivate.Click += (s, e) => {
                var f = new TeltadorActivationForm();
                if (f.ShowDialog(this) == DialogResult.OK && f.ActivationSucceeded) {
                    this.DialogResult = DialogResult.Retry;
                    this.Close();
                }
            };
            Controls.Add(btnReactivate);

            var lblContact = new LinkLabel {
                Text = "Contact admin: support@pos-cloud.example",
                Location = new System.Drawing.Point(270, 350),
                Size = new System.Drawing.Size(240, 20),
                Font = new System.Drawing.Font("Segoe UI", 9F),
                LinkColor = System.Drawing.Color.FromArgb(15, 81, 50),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            // Opens the default mail handler. Any failure, such as no handler being registered, is
            // swallowed.
            lblContact.LinkClicked += (s, e) => {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:support@pos-cloud.example") { UseShellExecute = true }); } catch { }
            };
            Controls.Add(lblContact);

            var btnExit = new System.Windows.Forms.Button {
                Text = "Exit",
                Location = new System.Drawing.Point(420, 390),
                Size = new System.Drawing.Size(90, 30),
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Font = new System.Drawing.Font("Segoe UI", 9F),
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.FromArgb(91, 107, 127)
            };
            btnExit.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(231, 227, 218);
            // Program treats any result other than Retry as a reason to exit.
            btnExit.Click += (s, e) => {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            Controls.Add(btnExit);

            // Device ID, used for re-activation
            var lblDev = new Label {
                Text = "Device ID: " + TeltadorLicense.GenerateDeviceId().Substring(0, 16) + "…  (give this to support if asked)",
                Location = new System.Drawing.Point(32, 395),
                Size = new System.Drawing.Size(380, 18),
                Font = new System.Drawing.Font("Consolas", 8F),
                ForeColor = System.Drawing.Color.FromArgb(150, 160, 170)
            };
            Controls.Add(lblDev);
        }

        /// <summary>
        /// Restores the minimum size if it was shrunk, then centres the dialog, brings it to the
        /// front and gives it focus.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (Width < 650) Width = 800;
            if (Height < 500) Height = 600;
            CenterToScreen();
            BringToFront();
            Activate();
        }

        /// <summary>
        /// Fixes the size at 800x600 and recentres the dialog before it first appears.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.Size = new System.Drawing.Size(800, 600);
            CenterToScreen();
        }
    }
}
