/*
 * Hosts a point-of-sale web page inside a WebView2 control in a WinForms window, and adds a native
 * menu, a status bar, license activation, subscription checks and self-update. The constructor
 * builds the layout while the form stays invisible, and the Shown event runs OnLoadedAsync.
 * OnLoadedAsync activates a license if none is stored, initialises WebView2, starts the
 * subscription and update checks in the background, and then navigates to the local or remote
 * page. RevealMainWindow runs on NavigationCompleted or after a 4-second timer, and it fades the
 * form in while fading the splash out. The shared Config object is changed by activation and
 * subscription checks and saved to JSON after each change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TorlaRia
{
    // TORLARIA desktop shell. WinForms host for the pos.html web app.
    public class MainForm : Form
    {
        private const string AppName = "TORLARIA";
        private const string AppVersion = "1.10.4";
        /// <summary>
        /// Read once, when the type initialises. When the environment variable is set, it replaces
        /// the default origin for the activation, subscription, update and manifest requests.
        /// Changing the variable after the app starts has no effect.
        /// </summary>
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("TORLARIA_VENDOR_URL") ?? "https://vendor.example";          // API origin
        private const string MarketingUrl = "https://vendor.example/pos";  // Web POS page

        /// <summary>
        /// Per-user folder under local application data. It holds config.json and the WebView2 user
        /// data folder, and the constructor creates it before either is used.
        /// </summary>
        private readonly string _dataDir;
        private readonly string _configPath;

        private MenuStrip _menu;
        private StatusStrip _status;
        private ToolStripStatusLabel _statusOnline;
        private ToolStripStatusLabel _statusSubscription;
        private ToolStripStatusLabel _statusVersion;
        private WebView2 _web;
        /// <summary>
        /// Assigned in the constructor and never null after that, because LoadConfig falls back to
        /// a new instance. ActivateAsync and CheckSubscriptionAsync change it and then call
        /// SaveConfig.
        /// </summary>
        private Config _config;
        /// <summary>
        /// Null when the parameterless constructor is used, so every use checks for null first.
        /// </summary>
        private SplashForm _splash;
        /// <summary>
        /// Set by the first call to RevealMainWindow, so a second trigger does nothing.
        /// </summary>
        private bool _revealed = false;

        /// <summary>
        /// One client with a 15-second timeout is shared by every request, including the installer
        /// download. A timeout surfaces as an exception, which each caller's own catch block
        /// handles.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Passes no splash, so the status messages and the splash fade-out are skipped.
        /// </summary>
        public MainForm() : this(null) { }

        public MainForm(SplashForm splash)
        {
            _splash = splash;

            Text = $"{AppName} v{AppVersion}";
            Width = 1280;
            Height = 800;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(900, 600);
            Icon = LoadEmbeddedIcon();

            // Splash drives the visible UX until the web app is ready.
            Opacity = 0;
            // RevealMainWindow restores the opacity and the taskbar entry. Until then the form
            // exists and Shown still fires, but the user sees only the splash.
            ShowInTaskbar = false;

            _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaRia");
            // CreateDirectory does nothing when the folder already exists. Calling it here means
            // LoadConfig, SaveConfig and WebView2 can all assume the folder is present.
            Directory.CreateDirectory(_dataDir);
            _configPath = Path.Combine(_dataDir, "config.json");

            // Must come after _configPath is set, because LoadConfig reads from that path.
            _config = LoadConfig();

            SuspendLayout();
            _menu = BuildMenu();
            _status = BuildStatusBar();
            _web = new WebView2
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(248, 250, 252)
            };

            // Single-column grid: the menu and status bar rows auto-size to their content, and the
            // 100 percent middle row gives the web view all the remaining height.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Color.FromArgb(248, 250, 252)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Fill docking stretches the menu and status bar across the full width of their cells.
            _menu.Dock = DockStyle.Fill;
            _status.Dock = DockStyle.Fill;

            layout.Controls.Add(_menu, 0, 0);
            layout.Controls.Add(_web, 0, 1);
            layout.Controls.Add(_status, 0, 2);
            Controls.Add(layout);

            MainMenuStrip = _menu;

            ResumeLayout(performLayout: true);
            PerformLayout();

            // Startup work waits for the first Shown event, so the activation dialog and any error
            // dialog have a created owner window. The handler is not awaited by WinForms, so the
            // constructor returns at once.
            Shown += async (_, __) => await OnLoadedAsync();
        }

        private MenuStrip BuildMenu()
        {
            var menu = new MenuStrip();
            menu.BackColor             = Color.White;
            menu.Padding               = new Padding(6, 2, 6, 2);
            menu.Font                  = new Font("Segoe UI", 9f, FontStyle.Regular);
            // Applies the flat colours from MinimalColorTable to highlights, borders and
            // separators.
            menu.Renderer              = new ToolStripProfessionalRenderer(new MinimalColorTable());

            // File menu
            var fileMenu = new ToolStripMenuItem("&File");
            // The "(Ctrl+N)" in the label is only text; NewMenuItem assigns the real shortcut. The
            // File and View "New Sale" items both call NavigateTo("sale").
            fileMenu.DropDownItems.Add(NewMenuItem("New Sale (Ctrl+N)", Keys.Control | Keys.N,
                (_, __) => NavigateTo("sale")));
            fileMenu.DropDownItems.Add(NewMenuItem("Refresh (F5)", Keys.F5,
                (_, __) => _web?.Reload()));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(NewMenuItem("Check for updates...", Keys.None,
                async (_, __) => await CheckForUpdateAsync(showWhenUpToDate: true)));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(NewMenuItem("Exit", Keys.None, (_, __) => Close()));

            // View menu
            var viewMenu = new ToolStripMenuItem("&View");
            viewMenu.DropDownItems.Add(NewMenuItem("New Sale",       Keys.None, (_, __) => NavigateTo("sale")));
            viewMenu.DropDownItems.Add(NewMenuItem("Sale History",   Keys.None, (_, __) => NavigateTo("history")));
            // Inventory and Analytics are license-gated. The feature keys ("inventory",
            // "sales_analytics") are separate from the view names, so Analytics opens the
            // "reports" view.
            viewMenu.DropDownItems.Add(GatedMenuItem("Inventory", "inventory",   () => NavigateTo("inventory")));
            viewMenu.DropDownItems.Add(NewMenuItem("Customers",      Keys.None, (_, __) => NavigateTo("customers")));
            viewMenu.DropDownItems.Add(GatedMenuItem("Analytics", "sales_analytics", () => NavigateTo("reports")));
            viewMenu.DropDownItems.Add(new ToolStripSeparator());
            viewMenu.DropDownItems.Add(NewMenuItem("Settings",       Keys.None, (_, __) => NavigateTo("settings")));
            viewMenu.DropDownItems.Add(NewMenuItem("Users & Staff",  Keys.None, (_, __) => NavigateTo("users")));

            // Help menu
            var helpMenu = new ToolStripMenuItem("&Help");
            helpMenu.DropDownItems.Add(NewMenuItem("Visit vendor.example", Keys.None,
                (_, __) => OpenExternal(MarketingUrl)));
            helpMenu.DropDownItems.Add(NewMenuItem("Manage subscription", Keys.None,
                (_, __) => OpenExternal("https://vendor.example/pricing")));
            helpMenu.DropDownItems.Add(NewMenuItem("Documentation", Keys.None,
                (_, __) => OpenExternal("https://vendor.example/downloads")));
            helpMenu.DropDownItems.Add(NewMenuItem("Email support", Keys.None,
                (_, __) => OpenExternal("mailto:support@vendor.example")));
            helpMenu.DropDownItems.Add(new ToolStripSeparator());
            helpMenu.DropDownItems.Add(NewMenuItem("About TORLARIA", Keys.None, (_, __) => ShowAbout()));

            menu.Items.Add(fileMenu);
            menu.Items.Add(viewMenu);
            menu.Items.Add(helpMenu);
            return menu;
        }

        // Build a menu item that navigates only when TeltadorLicense allows the feature.
        // If the feature is locked, the item shows a lock and an upgrade notice on click.
        private ToolStripMenuItem GatedMenuItem(string text, string feature, Action onAllowed)
        {
            // Checked once, when the menu is built. The constructor is the only caller of
            // BuildMenu, so the lock label and the click behaviour stay fixed for the life of the
            // form.
            bool allowed = TeltadorLicense.HasFeature(feature);
            var item = new ToolStripMenuItem(allowed ? text : text + "  🔒");
            item.Click += (_, __) =>
            {
                if (allowed) onAllowed();
                else MessageBox.Show(
                    $"{text} is not included in your " + (System.String.IsNullOrEmpty(TeltadorLicense.Tier) ? "current" : char.ToUpper(TeltadorLicense.Tier[0]) + TeltadorLicense.Tier.Substring(1)) + " plan.\n\nUpgrade your TORLARIA subscription to unlock it.",
                    "Upgrade required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            return item;
        }

        /// <summary>
        /// Keys.None means the item gets no shortcut. The handler is wired through the
        /// ToolStripMenuItem constructor.
        /// </summary>
        private ToolStripMenuItem NewMenuItem(string text, Keys shortcut, EventHandler handler)
        {
            var item = new ToolStripMenuItem(text, null, handler);
            if (shortcut != Keys.None) item.ShortcutKeys = shortcut;
            return item;
        }

        private void NavigateTo(string view)
        {
            // Does nothing until EnsureCoreWebView2Async has finished, so menu clicks during
            // startup are ignored. The injected script calls showView only if the page defines it.
            // Callers pass fixed words, which are placed inside the single-quoted literal, and the
            // script's result is not awaited.
            if (_web?.CoreWebView2 == null) return;
            _web.CoreWebView2.ExecuteScriptAsync($"if(typeof showView==='function') showView('{view}');");
        }

        private void ShowAbout()
        {
            MessageBox.Show(
                this,
                $"TORLARIA v{AppVersion}\n\nOffline-first point of sale.\nLocal data: %LOCALAPPDATA%\\TorlaRia\\\nWeb: {MarketingUrl}\n\n(c) 2026 EVVARIX BOOKS",
                "About TORLARIA",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Left to right the bar shows the connection state, a divider, the subscription label and
        /// the version. The subscription label is also reused for download and install progress.
        /// </summary>
        private StatusStrip BuildStatusBar()
        {
            var bar = new StatusStrip();
            bar.BackColor  = Color.FromArgb(248, 250, 252);
            bar.SizingGrip = true;
            bar.Padding    = new Padding(12, 4, 12, 4);
            bar.Font       = new Font("Segoe UI", 8.75f, FontStyle.Regular);

            // The initial text reads "Online" before any check runs. UpdateSubscriptionStatus
            // changes the text and colour once the subscription check returns.
            _statusOnline = new ToolStripStatusLabel("● Online")
            {
                ForeColor = Color.FromArgb(14, 159, 110),
                Font      = new Font("Segoe UI", 8.75f, FontStyle.Bold),
                Padding   = new Padding(2, 2, 8, 2)
            };
            var divider = new ToolStripStatusLabel("|") { ForeColor = Color.FromArgb(203, 213, 225), Padding = new Padding(6, 2, 6, 2) };
            _statusSubscription = new ToolStripStatusLabel("Subscription: checking")
            {
                ForeColor = Color.FromArgb(100, 116, 139),
                Padding   = new Padding(2, 2, 2, 2)
            };
            // Spring makes this label take up the leftover width, which pushes the right-aligned
            // version text to the far edge.
            _statusVersion = new ToolStripStatusLabel($"v{AppVersion}")
            {
                ForeColor = Color.FromArgb(148, 163, 184),
                Spring    = true,
                TextAlign = ContentAlignment.MiddleRight,
                Padding   = new Padding(2, 2, 4, 2)
            };

            bar.Items.Add(_statusOnline);
            bar.Items.Add(divider);
            bar.Items.Add(_statusSubscription);
            bar.Items.Add(_statusVersion);

            return bar;
        }

        // ---- Startup flow ----
        private async Task OnLoadedAsync()
        {
            // 1) Without a stored license key, activation runs first as a
            //    modal dialog; cancelling it closes the app.
            if (string.IsNullOrEmpty(_config.LicenseKey))
            {
                // ActivateAsync returns false when the dialog is cancelled, when the server
                // rejects the request or when the request fails. In each of those cases the form
                // closes before WebView2 is touched.
                if (!await ActivateAsync())
                {
                    Close();
                    return;
                }
            }

            // 2) Initialise WebView2 (this can fail if the Edge runtime is
            //    missing — handled with a friendly dialog).
            try
            {
                _splash?.SetStatus("Initialising WebView2");
                // Placing the user data folder under _dataDir keeps the browser profile (cookies,
                // local storage) with the app's per-user data rather than next to the executable.
                var env = await CoreWebView2Environment.CreateAsync(
                    userDataFolder: Path.Combine(_dataDir, "WebView2Data"));
                // CoreWebView2 stays null until this completes. NavigateTo, the event hookups
                // below and the final Navigate all depend on it.
                await _web.EnsureCoreWebView2Async(env);

                // Appends the app name and version to the default user agent, so requests from the
                // page carry the desktop version.
                _web.CoreWebView2.Settings.UserAgent += " TorlaRia/" + AppVersion;

                // Open external links in the user's default browser.
                _web.CoreWebView2.NewWindowRequested += (_, ev) =>
                {
                    // Setting Handled stops WebView2 from opening its own popup window.
                    // OpenExternal then launches only http, https and mailto targets and drops
                    // every other scheme.
                    ev.Handled = true;
                    OpenExternal(ev.Uri);
                };

                // Reveal the main window once WebView2 finishes a navigation.
                _web.CoreWebView2.NavigationCompleted += (_, ev) =>
                {
                    // This event fires after every navigation, including failed ones and reloads.
                    // The _revealed flag turns every call after the first into a no-op.
                    RevealMainWindow();
                };

                // Expose a native-backed host object to pos.html.
                try
                {
                    // If registration fails, the error is logged and startup carries on, so the
                    // page runs without the posHost object.
                    _web.CoreWebView2.AddHostObjectToScript("posHost", new PosHost());
                }
                catch (Exception rx)
                {
                    Console.Error.WriteLine("PosHost register failed: " + rx.Message);
                }
            }
            catch (Exception ex)
            {
                // Reached when environment creation or control initialisation throws. Choosing Yes
                // opens the runtime download page, and either choice closes the form.
                var result = MessageBox.Show(
                    this,
                    "TORLARIA needs the Edge WebView2 runtime.\n\nDetail: " + ex.Message,
                    "Install WebView2",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (result == DialogResult.Yes)
                    OpenExternal("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
                return;
            }

            // 3) Subscription check (best-effort, in the background).
            _splash?.SetStatus("Checking subscription");
            // Not awaited, so startup continues while the check runs. CheckSubscriptionAsync
            // catches its own failures and returns a cached status. The update check started next
            // runs the same way, with showWhenUpToDate false, so only an available update or a
            // failure shows a dialog. Invoke moves the status update onto the UI thread, and the
            // empty catch absorbs an Invoke failure if the form is already closed or disposed.
            Task.Run(async () =>
            {
                SubscriptionStatus status = await CheckSubscriptionAsync();
                try
                {
                    Invoke(new Action(() => UpdateSubscriptionStatus(status)));
                }
                catch { }
            });

            // 4) Update check (best-effort, in the background).
            Task.Run(async () => await CheckForUpdateAsync(showWhenUpToDate: false));

            // 5) Safety net: in case WebView2 fires NavigationCompleted very
            //    late, reveal the window after 4 seconds rather than leaving
            //    the splash on screen forever.
            var revealTimer = new System.Windows.Forms.Timer { Interval = 4000 };
            // A WinForms timer raises Tick on the UI thread. It starts before Navigate, so the 4
            // seconds include the time taken by navigation.
            revealTimer.Tick += (_, __) =>
            {
                // Stopping and disposing the timer inside its own Tick makes it fire exactly once.
                revealTimer.Stop();
                revealTimer.Dispose();
                RevealMainWindow();
            };
            revealTimer.Start();

            // 6) Load local pos.html (sibling of installed .exe).
            string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pos.html");
            if (File.Exists(local))
            {
                _web.CoreWebView2.Navigate(new Uri(local).AbsoluteUri);
            }
            else
            {
                _web.CoreWebView2.Navigate($"https://vendor.example/pos.html?app=desktop&v={AppVersion}");
            }
        }

        // ---- License activation ----
        private async Task<bool> ActivateAsync()
        {
            // The dialog is given the API origin and is disposed when the method returns.
            using var dlg = new ActivationForm(BaseUrl);
            // Any result other than OK, such as cancelling, counts as failed activation.
            if (dlg.ShowDialog(this) != DialogResult.OK) return false;
            try
            {
                // The anonymous object is serialised with these exact property names, as
                // {"email":...,"code":...}.
                var payload = JsonSerializer.Serialize(new { email = dlg.Email, code = dlg.Code });
                var resp = await _http.PostAsync(
                    $"{BaseUrl}/api/pos-app/verify-access",
                    new StringContent(payload, Encoding.UTF8, "application/json"));
                var body = await resp.Content.ReadAsStringAsync();
                // On a non-success status, the raw response body is shown to the user as the
                // reason.
                if (!resp.IsSuccessStatusCode)
                {
                    MessageBox.Show(this, "Activation failed: " + body, AppName);
                    return false;
                }
                var doc = JsonDocument.Parse(body).RootElement;
                // license_key and email are required. GetProperty throws when either is missing;
                // that exception lands in the catch below, and the method returns false.
                _config.LicenseKey = doc.GetProperty("license_key").GetString();
                _config.Email = doc.GetProperty("email").GetString();
                // expires_at is optional and is only stored when it is a JSON string. Otherwise
                // the previously stored value is kept.
                if (doc.TryGetProperty("expires_at", out var exp) && exp.ValueKind == JsonValueKind.String)
                    _config.ExpiresAt = exp.GetString();
                // The "o" format writes round-trip UTC text ending in Z. CheckSubscriptionAsync
                // later parses it back for its 7-day offline rule.
                _config.LastCheck = DateTime.UtcNow.ToString("o");
                // Saving before returning true means the next launch finds the key and skips
                // activation.
                SaveConfig();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't reach activation server: " + ex.Message);
                return false;
            }
        }

        // ---- Subscription ----
        private async Task<SubscriptionStatus> CheckSubscriptionAsync()
        {
            // Sends the stored license key, a machine string and the app version. A null key is
            // serialised as JSON null.
            try
            {
                var payload = JsonSerializer.Serialize(new { license_key = _config.LicenseKey, machine_fingerprint = MachineFingerprint(), app_version = AppVersion });
                var resp = await _http.PostAsync(
                    $"{BaseUrl}/api/pos-app/check-subscription",
                    new StringContent(payload, Encoding.UTF8, "application/json"));
                var body = await resp.Content.ReadAsStringAsync();
                // Reachable is set to true as soon as any response arrives, whatever its status
                // code. A body that does not parse as JSON throws into the catch below, which
                // reports Reachable as false.
                var status = new SubscriptionStatus { Reachable = true, RawJson = body };
                var doc = JsonDocument.Parse(body).RootElement;
                if (doc.TryGetProperty("status", out var s)) status.Status = s.GetString();
                if (doc.TryGetProperty("expires_at", out var e)) status.ExpiresAt = e.GetString();
                if (doc.TryGetProperty("grace_until", out var g)) status.GraceUntil = g.GetString();
                _config.LastCheck = DateTime.UtcNow.ToString("o");
                // Cached fields are overwritten only when the server supplied them, so missing
                // fields keep their earlier values for the offline fallback.
                if (status.Status != null) _config.LastStatus = status.Status;
                if (status.ExpiresAt != null) _config.ExpiresAt = status.ExpiresAt;
                SaveConfig();
                return status;
            }
            catch
            {
                // Offline rules: a last check more than 7 days old gives "expired". A more recent
                // one gives the cached status, or "grace" if none is cached. A missing or
                // unparsable LastCheck gives "active". For example, a check 3 days ago with a
                // cached "active" stays "active", while 8 days ago gives "expired".
                var cached = new SubscriptionStatus { Reachable = false };
                if (DateTime.TryParse(_config.LastCheck ?? "", out var lastDt))
                {
                    if ((DateTime.UtcNow - lastDt).TotalDays > 7)
                        cached.Status = "expired";
                    else
                        cached.Status = _config.LastStatus ?? "grace";
                }
                else
                {
                    cached.Status = "active";
                }
                return cached;
            }
        }

        /// <summary>
        /// Called on the UI thread through Invoke from the background subscription task.
        /// </summary>
        private void UpdateSubscriptionStatus(SubscriptionStatus s)
        {
            _statusOnline.Text = s.Reachable ? "● Online" : "● Offline";
            _statusOnline.ForeColor = s.Reachable ? Color.FromArgb(14, 159, 110) : Color.FromArgb(217, 119, 6);

            // Any status other than the three handled here shows "unknown" and leaves the label's
            // colour unchanged.
            switch (s.Status)
            {
                case "active":
                    _statusSubscription.Text = "Subscription: active";
                    _statusSubscription.ForeColor = Color.FromArgb(14, 159, 110);
                    break;
                case "grace":
                    _statusSubscription.Text = "Subscription: grace period - renew soon";
                    _statusSubscription.ForeColor = Color.FromArgb(217, 119, 6);
                    break;
                case "expired":
                    _statusSubscription.Text = "Subscription: EXPIRED";
                    _statusSubscription.ForeColor = Color.FromArgb(239, 68, 68);
                    // An offline "expired" (from the 7-day rule) only changes the label. Only a
                    // reachable server reporting "expired" shows the message, opens the pricing
                    // page and closes the form.
                    if (!s.Reachable) return;  // don't hijack the user when offline
                    MessageBox.Show(this, "Subscription expired.", AppName);
                    OpenExternal($"{BaseUrl}/pricing");
                    Close();
                    break;
                default:
                    _statusSubscription.Text = "Subscription: unknown";
                    break;
            }
        }

        // ---- Update check ----
        private async Task CheckForUpdateAsync(bool showWhenUpToDate)
        {
            // May run on a thread-pool thread (startup) or on the UI thread (menu), so every
            // dialog goes through Invoke, which works from either.
            try
            {
                string body = await (await _http.GetAsync($"{BaseUrl}/api/pos-app/check-update?version={AppVersion}")).Content.ReadAsStringAsync();
                var doc = JsonDocument.Parse(body).RootElement;
                // A missing or false update_available means the app is up to date. A value that is
                // not a boolean throws and is reported as a failed check.
                bool available = doc.TryGetProperty("update_available", out var ua) && ua.GetBoolean();
                if (!available)
                {
                    if (showWhenUpToDate)
                        Invoke(new Action(() => MessageBox.Show(this, $"You're on the latest version ({AppVersion}).")));
                    return;
                }
                // latest_version and download_url are required once an update is reported
                // available.
                string latest = doc.GetProperty("latest_version").GetString();
                string url = doc.GetProperty("download_url").GetString();
                // sha256 and size_bytes are optional. An empty hash and a size of 0 both mean not
                // supplied.
                string expectedSha = doc.TryGetProperty("sha256", out var shaEl) ? (shaEl.GetString() ?? "") : "";
                long expectedSize = doc.TryGetProperty("size_bytes", out var szEl) ? szEl.GetInt64() : 0;

                // If server didn't supply SHA or size, fetch the manifest as a fallback.
                if (string.IsNullOrEmpty(expectedSha) || expectedSize == 0)
                {
                    // Only the first entry of the manifest's files array is consulted, and it
                    // fills only the fields still missing. The manifest spells size as
                    // "sizeBytes", not size_bytes. Any manifest failure is swallowed, which leaves
                    // the values as they were.
                    try
                    {
                        var manifestResp = await _http.GetAsync($"{BaseUrl}/downloads/pos-update-manifest.json");
                        if (manifestResp.IsSuccessStatusCode)
                        {
                            var manifestBody = await manifestResp.Content.ReadAsStringAsync();
                            var mdoc = JsonDocument.Parse(manifestBody).RootElement;
                            if (mdoc.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array && files.GetArrayLength() > 0)
                            {
                                var first = files[0];
                                if (string.IsNullOrEmpty(expectedSha) && first.TryGetProperty("sha256", out var mn)) expectedSha = mn.GetString() ?? "";
                                if (expectedSize == 0 && first.TryGetProperty("sizeBytes", out var ms)) expectedSize = ms.GetInt64();
                            }
                        }
                    }
                    catch { }
                }
                // Without a hash the download never starts: the exception is caught below and
                // shown as a failed update check. A size of 0 is allowed and skips only the size
                // check and the progress display.
                if (string.IsNullOrEmpty(expectedSha))
                    throw new InvalidDataException("no checksum was given for " + latest + ", so it can't be verified.");

                string notes = "";
                // Each changelog entry becomes one "- " line. An entry that is not a string throws
                // GetString, and the check then reports failure.
                if (doc.TryGetProperty("changelog", out var cl) && cl.ValueKind == JsonValueKind.Array)
                {
                    var bullets = new List<string>();
                    for (int i = 0; i < cl.GetArrayLength(); i++)
                        bullets.Add("- " + cl[i].GetString());
                    notes = string.Join(Environment.NewLine, bullets);
                }
                DialogResult ask = DialogResult.No;
                string msg = "New version available." + Environment.NewLine + Environment.NewLine +
                    "Current: " + AppVersion + Environment.NewLine +
                    "Latest:  " + latest + Environment.NewLine + Environment.NewLine +
                    notes + Environment.NewLine + Environment.NewLine +
                    "Download and install now? The app will close, install the update, and re-open automatically.";
                // Invoke runs the dialog synchronously on the UI thread, so the captured ask
                // variable is set before the next line reads it.
                Invoke(new Action(() => ask = MessageBox.Show(this, msg, "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Information)));
                if (ask != DialogResult.Yes) return;

                // DownloadAndInstallAsync catches its own errors, so this outer catch only sees
                // failures from the steps above.
                await DownloadAndInstallAsync(url, expectedSha, expectedSize, latest);
            }
            catch (Exception ex)
            {
                Invoke(new Action(() => MessageBox.Show(this, "Update check failed: " + ex.Message, AppName)));
            }
        }

        private async Task DownloadAndInstallAsync(string url, string expectedSha, long expectedSize, string latest)
        {
            // The temp file name includes the version. File.Create below overwrites any leftover
            // file with the same name.
            string tempPath = Path.Combine(Path.GetTempPath(), "TORLARIA-Setup-" + latest + ".exe");
            try
            {
                Invoke(new Action(() => _statusSubscription.Text = "Downloading " + latest + "..."));
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk in chunks instead of being buffered in memory.
                using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                using (var src = await resp.Content.ReadAsStreamAsync())
                using (var dst = File.Create(tempPath))
                {
                    byte[] buf = new byte[81920];
                    int read;
                    long total = 0;
                    while ((read = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, read);
                        total += read;
                        // Throttles progress updates to about once per MiB. With full 81920-byte
                        // reads, the 13th read brings the total to 1064960, which leaves a
                        // remainder of 16384 against 1048576. That is under 81920, so the label
                        // updates; for a 10485760-byte file it shows 10%. Shorter reads shift this
                        // cadence.
                        if (expectedSize > 0 && (total % (1024 * 1024)) < buf.Length)
                        {
                            // The multiplication happens in long arithmetic, and integer division
                            // rounds the percentage down.
                            int pct = (int)((total * 100) / expectedSize);
                            Invoke(new Action(() => _statusSubscription.Text = "Downloading " + latest + "... " + pct + "%"));
                        }
                    }
                }

                // Measured after the using block has closed the file, so every written byte is
                // counted.
                long actualSize = new FileInfo(tempPath).Length;
                if (expectedSize > 0 && actualSize != expectedSize)
                {
                    Invoke(new Action(() => MessageBox.Show(this, "Download size mismatch. Got " + actualSize + " bytes, expected " + expectedSize + ". Try again later.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                    try { File.Delete(tempPath); } catch { }
                    return;
                }

                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fs = File.OpenRead(tempPath))
                {
                    // Each hash byte becomes two lowercase hex digits. The comparison ignores
                    // case, so an upper-case expected hash also matches.
                    byte[] hash = sha.ComputeHash(fs);
                    var sb = new StringBuilder();
                    foreach (var b in hash) sb.Append(b.ToString("x2"));
                    string actualSha = sb.ToString();
                    if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                    {
                        Invoke(new Action(() => MessageBox.Show(this, "Downloaded file failed integrity check. The download will be discarded. Try again later.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                        try { File.Delete(tempPath); } catch { }
                        return;
                    }
                }

                Invoke(new Action(() => _statusSubscription.Text = "Installing " + latest + "..."));

                try
                {
                    // The runas verb asks Windows for elevation and needs UseShellExecute. If the
                    // user declines the prompt, Process.Start throws; the catch below then shows
                    // the temp path so the installer can be run by hand.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = tempPath,
                        Arguments = "/S",
                        UseShellExecute = true,
                        Verb = "runas"
                    });
                }
                catch (Exception lx)
                {
                    Invoke(new Action(() => MessageBox.Show(this, "Could not launch installer: " + lx.Message + ". You can run it manually from: " + tempPath, "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                    return;
                }

                // Waits briefly after launching the installer, then ends the process.
                // Environment.Exit runs after Application.Exit so the process terminates even if
                // Application.Exit throws.
                await Task.Delay(800);
                Invoke(new Action(() =>
                {
                    try { System.Windows.Forms.Application.Exit(); } catch { }
                    Environment.Exit(0);
                }));
            }
            catch (Exception ex)
            {
                // Covers network, file-write and hashing errors raised during the download.
                Invoke(new Action(() => MessageBox.Show(this, "Download failed: " + ex.Message + ". Check your internet connection and try again.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
            }
        }

        // Show the main window, but only ONCE -- guards against multiple
        // events (NavigationCompleted AND safety timeout) both firing.
        private void RevealMainWindow()
        {
            if (_revealed) return;
            _revealed = true;

            if (InvokeRequired)
            {
                try { Invoke(new Action(RevealMainWindow)); } catch { }
                return;
            }

            ShowInTaskbar = true;
            Activate();

            // 1) Fade the main window in (so there is no harsh flash).
            Opacity = 0;
            // Raises opacity by 0.12 every 16 ms, which reaches full opacity after about 9 ticks
            // (0.12 × 9 = 1.08, clamped to 1), roughly 150 ms. The timer stops and disposes itself
            // at the end.
            var fade = new System.Windows.Forms.Timer { Interval = 16 };
            fade.Tick += (s, e) =>
            {
                Opacity = Math.Min(1, Opacity + 0.12);
                if (Opacity >= 1) { ((System.Windows.Forms.Timer)s).Stop(); ((System.Windows.Forms.Timer)s).Dispose(); }
            };
            fade.Start();

            // 2) Concurrently fade the splash out so there is no flicker
            //    between screens.
            if (_splash != null && !_splash.IsDisposed)
            {
                // The splash fades by 0.15 per tick, about 7 ticks from full opacity, and is
                // closed when it reaches zero. The local copy sp keeps the tick handler working on
                // the same splash instance.
                try
                {
                    var sp = _splash;
                    var fadeOut = new System.Windows.Forms.Timer { Interval = 16 };
                    fadeOut.Tick += (s, e) =>
                    {
                        try
                        {
                            sp.Opacity = Math.Max(0, sp.Opacity - 0.15);
                            if (sp.Opacity <= 0) { ((System.Windows.Forms.Timer)s).Stop(); ((System.Windows.Forms.Timer)s).Dispose(); sp.Close(); }
                        }
                        catch { ((System.Windows.Forms.Timer)s).Stop(); }
                    };
                    fadeOut.Start();
                }
                catch { }
            }
        }

        // ---- Helpers ----
        private static void OpenExternal(string url)
        {
            // Only allow http/https/mailto schemes, never file:// or arbitrary commands.
            if (!url.StartsWith("http://",  StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("mailto:",  StringComparison.OrdinalIgnoreCase))
                return;
            // Shell execution hands the URL to the system's default handler (a browser or a mail
            // client), and launch errors are swallowed.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Joins the machine name and the user name, for example "POS01-clerk", or returns
        /// "unknown" if either lookup throws.
        /// </summary>
        private static string MachineFingerprint()
        {
            try
            {
                string pc   = Environment.MachineName;
                string user = Environment.UserName;
                return $"{pc}-{user}";
            }
            catch
            {
                return "unknown";
            }
        }

        // ---- Config persistence (json in %LOCALAPPDATA%) ----
        private Config LoadConfig()
        {
            // A missing file, read errors, invalid JSON and a literal JSON null all produce an
            // empty Config. SaveConfig writes the same property names that this method reads back.
            try
            {
                if (File.Exists(_configPath))
                {
                    var txt = File.ReadAllText(_configPath);
                    var cfg = JsonSerializer.Deserialize<Config>(txt);
                    return cfg ?? new Config();
                }
            }
            catch { }
            return new Config();
        }

        private void SaveConfig()
        {
            try
            {
                // Written indented. A failed write is ignored, so the in-memory values still apply
                // for the rest of the session.
                File.WriteAllText(_configPath, JsonSerializer.Serialize(_config, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        /// <summary>
        /// Stored as plain strings, so LastCheck and ExpiresAt keep whatever text was written or
        /// received. The 7-day offline rule parses LastCheck only when it is needed.
        /// </summary>
        private class Config
        {
            public string LicenseKey { get; set; }
            public string Email { get; set; }
            public string ExpiresAt { get; set; }
            public string LastCheck { get; set; }
            public string LastStatus { get; set; }
        }

        /// <summary>
        /// The result of one subscription check. Reachable tells server answers apart from cached
        /// fallbacks, and UpdateSubscriptionStatus uses it to decide whether an "expired" status
        /// may close the app.
        /// </summary>
        private class SubscriptionStatus
        {
            public bool Reachable { get; set; }
            public string Status { get; set; }
            public string ExpiresAt { get; set; }
            public string GraceUntil { get; set; }
            public string RawJson { get; set; }
        }

        /// <summary>
        /// Looks for icon.ico next to the executable and falls back to the stock application icon
        /// when the file is missing or cannot be loaded.
        /// </summary>
        private static Icon LoadEmbeddedIcon()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            try
            {
                return File.Exists(path) ? new Icon(path) : SystemIcons.Application;
            }
            catch
            {
                return SystemIcons.Application;
            }
        }

        // Minimal flat menu color table.
        private class MinimalColorTable : ProfessionalColorTable
        {
            /// <summary>
            /// Highlighted menu items use one flat colour by giving the gradient start and end the
            /// same value as the solid fill.
            /// </summary>
            public override Color MenuItemSelected                => Color.FromArgb(236, 253, 245);
            public override Color MenuItemSelectedGradientBegin   => Color.FromArgb(236, 253, 245);
            public override Color MenuItemSelectedGradientEnd     => Color.FromArgb(236, 253, 245);
            public override Color MenuItemBorder                  => Color.FromArgb(209, 250, 229);
            public override Color MenuBorder                      => Color.FromArgb(226, 232, 240);
            public override Color ToolStripDropDownBackground     => Color.White;
            public override Color ImageMarginGradientBegin        => Color.White;
            public override Color ImageMarginGradientMiddle       => Color.White;
            public override Color ImageMarginGradientEnd          => Color.White;
            public override Color SeparatorDark                   => Color.FromArgb(226, 232, 240);
            public override Color SeparatorLight                  => Color.FromArgb(241, 245, 249);
        }
    }
}
