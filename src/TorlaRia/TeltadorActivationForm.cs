/*
 * Shows a fixed-size sign-in dialog that collects an email and password and passes them to
 * TeltadorLicense.ActivateAsync. The result is exposed through ActivationSucceeded and
 * DialogResult.OK. Controls use absolute pixel positions with scaling turned off. DoActivate is
 * the only path to success. It locks the button while the request runs and closes the form after a
 * short pause when activation succeeds.
 */
using System.Windows.Forms;
using System.Drawing;

namespace TorlaRia;

public class TeltadorActivationForm : Form {
    private TextBox txtEmail = null!;
    private TextBox txtPassword = null!;
    private Button btnActivate = null!;
    private Label lblStatus;
    /// <summary>
    /// Set only after a successful activation, so a caller can read it after the dialog closes even
    /// if it did not check DialogResult.
    /// </summary>
    public bool ActivationSucceeded { get; private set; } = false;

    public TeltadorActivationForm() {
        this.Text = "Activate TORLARIA";
        // With scaling off, the hard-coded control positions below stay in exact pixels regardless
        // of DPI.
        AutoScaleMode = AutoScaleMode.None;
        this.Size = new Size(900, 720);
        this.MinimumSize = new Size(700, 550);
        this.WindowState = FormWindowState.Normal;
        StartPosition = FormStartPosition.CenterScreen;
        this.Font = new Font("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(250, 249, 246);
        this.Font = new Font("Segoe UI", 10f);

        var header = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Color.FromArgb(15, 81, 50) };
        header.Controls.Add(new Label {
            Text = "TORLARIA", Font = new Font("Georgia", 18f, FontStyle.Bold),
            ForeColor = Color.White, AutoSize = true, Location = new Point(32, 24)
        });
        header.Controls.Add(new Label {
            Text = "v" + TeltadorLicense.APP_VERSION + " - Cloud activation", Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(200, 220, 200), AutoSize = true, Location = new Point(32, 64)
        });
        Controls.Add(header);

        Controls.Add(new Label {
            Text = "Sign in with the email and password your platform admin set up for POS access.",
            Location = new Point(32, 120), Size = new Size(420, 40),
            Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(91, 107, 127)
        });

        Controls.Add(new Label {
            Text = "Email address", Location = new Point(32, 175), Size = new Size(420, 18),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(43, 56, 73)
        });
        txtEmail = new TextBox {
            Location = new Point(32, 196), Size = new Size(420, 28), BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 11f)
        };
        Controls.Add(txtEmail);

        Controls.Add(new Label {
            Text = "Password", Location = new Point(32, 236), Size = new Size(420, 18),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(43, 56, 73)
        });
        txtPassword = new TextBox {
            Location = new Point(32, 257), Size = new Size(420, 28), BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 11f), UseSystemPasswordChar = true
        };
        Controls.Add(txtPassword);

        btnActivate = new Button {
            Text = "Activate this device", Location = new Point(32, 310), Size = new Size(420, 44),
            BackColor = Color.FromArgb(15, 81, 50), ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnActivate.FlatAppearance.BorderSize = 0;
        // The async lambda lets the UI thread keep painting while the activation request is
        // awaited.
        btnActivate.Click += async (s, e) => { await DoActivate(); };
        Controls.Add(btnActivate);

        lblStatus = new Label {
            Location = new Point(32, 366), Size = new Size(420, 50),
            Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(91, 107, 127),
            TextAlign = ContentAlignment.MiddleCenter
        };
        Controls.Add(lblStatus);

        // Pressing Enter in either text box runs the same activation as clicking.
        AcceptButton = btnActivate;
        txtEmail.Focus();
    }

    private async System.Threading.Tasks.Task DoActivate() {
        // The email is trimmed and lower-cased before sending; the password is passed exactly as
        // typed.
        var email = txtEmail.Text.Trim().ToLower();
        var password = txtPassword.Text;
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password)) {
            ShowStatus("Email and password are required.", true);
            return;
        }
        // Disabling the button stops a second request from starting while the first one is still
        // awaited.
        btnActivate.Enabled = false;
        btnActivate.Text = "Contacting server...";
        ShowStatus("Verifying credentials and subscription...", false);
        var result = await TeltadorLicense.ActivateAsync(email, password);
        if (result.Ok) {
            ShowStatus($"Activated for {result.CompanyName}. Opening POS...", false);
            ActivationSucceeded = true;
            // The pause gives the user time to read the success message before the dialog closes.
            await System.Threading.Tasks.Task.Delay(700);
            // Setting DialogResult on a modal form already ends ShowDialog; Close then ends a
            // modeless display as well.
            DialogResult = DialogResult.OK;
            Close();
        } else {
            // On failure the button is restored so the user can correct the input and try again.
            ShowStatus(result.Error, isError: true);
            btnActivate.Enabled = true;
            btnActivate.Text = "Activate this device";
        }
    }

    private void ShowStatus(string msg, bool isError) {
        lblStatus.Text = msg;
        lblStatus.ForeColor = isError ? Color.FromArgb(153, 27, 27) : Color.FromArgb(15, 81, 50);
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        // If the window is smaller than its minimum when it first appears, it returns to the full
        // 900 by 720 size and is centred again.
        if (Width < 700) Width = 900;
        if (Height < 550) Height = 720;
        CenterToScreen();
        BringToFront();
        Activate();
    }

    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        // Runs before the first display and resets the size and position to 900 by 720 centred,
        // overriding any size a caller set earlier.
        this.Size = new Size(900, 720);
        this.CenterToScreen();
    }
}
