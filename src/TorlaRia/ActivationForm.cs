/*
 * Modal dialog that collects a trimmed email and access code and hands them back through Email and
 * Code. Activate closes it with DialogResult.OK only when both fields are non-empty; otherwise it
 * stays open and shows a message in the status label. Cancel or Escape closes it with
 * DialogResult.Cancel. The base URL is only shown in the prompt text.
 */
using System.Windows.Forms;
using System.Drawing;

namespace TorlaRia;

// App licence key: asks for the email and access code that MainForm sends to verify-access.
public class ActivationForm : Form {
    private TextBox txtEmail = null!;
    private TextBox txtCode = null!;
    private Label lblStatus;
    /// <summary>
    /// Confirm sets Email and Code on every Activate press, including a refused one, so callers
    /// should read them only after DialogResult.OK.
    /// </summary>
    public string Email { get; private set; } = "";
    public string Code { get; private set; } = "";

    public ActivationForm(string baseUrl) {
        this.Text = "Activate TORLARIA";
        // With scaling off, the fixed pixel layout holds: controls start at x=32 and are 420 wide,
        // ending at 452, which leaves a 32 px right margin in the 484 px client area.
        AutoScaleMode = AutoScaleMode.None;
        this.ClientSize = new Size(484, 330);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(250, 249, 246);
        this.Font = new Font("Segoe UI", 10f);

        var header = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(15, 81, 50) };
        header.Controls.Add(new Label {
            Text = "TORLARIA", Font = new Font("Georgia", 18f, FontStyle.Bold),
            ForeColor = Color.White, AutoSize = true, Location = new Point(32, 18)
        });
        Controls.Add(header);

        Controls.Add(new Label {
            Text = "Enter the email and access code of your TORLARIA subscription (" + baseUrl + ").",
            Location = new Point(32, 84), Size = new Size(420, 40),
            Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(91, 107, 127)
        });

        Controls.Add(new Label { Text = "Email address", Location = new Point(32, 128), Size = new Size(420, 18), Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
        txtEmail = new TextBox { Location = new Point(32, 148), Size = new Size(420, 28), BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(txtEmail);

        Controls.Add(new Label { Text = "Access code", Location = new Point(32, 184), Size = new Size(420, 18), Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
        txtCode = new TextBox { Location = new Point(32, 204), Size = new Size(420, 28), BorderStyle = BorderStyle.FixedSingle };
        Controls.Add(txtCode);

        var btnActivate = new Button {
            Text = "Activate", Location = new Point(32, 246), Size = new Size(300, 36),
            BackColor = Color.FromArgb(15, 81, 50), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
        };
        btnActivate.Click += (s, e) => Confirm();
        Controls.Add(btnActivate);

        // The button's own DialogResult closes a modal dialog with Cancel without going through
        // Confirm.
        var btnCancel = new Button { Text = "Cancel", Location = new Point(342, 246), Size = new Size(110, 36), DialogResult = DialogResult.Cancel };
        Controls.Add(btnCancel);

        lblStatus = new Label {
            Location = new Point(32, 290), Size = new Size(420, 30),
            Font = new Font("Segoe UI", 9f), ForeColor = Color.FromArgb(153, 27, 27),
            TextAlign = ContentAlignment.MiddleCenter
        };
        Controls.Add(lblStatus);

        // Enter runs Confirm through the Activate button, and Escape acts as Cancel.
        AcceptButton = btnActivate;
        CancelButton = btnCancel;
    }

    /// <summary>
    /// Both fields are trimmed before the check, so " CODE-1 " becomes "CODE-1", and
    /// whitespace-only input counts as empty and is refused.
    /// </summary>
    private void Confirm() {
        Email = txtEmail.Text.Trim();
        Code = txtCode.Text.Trim();
        if (string.IsNullOrEmpty(Email) || string.IsNullOrEmpty(Code)) {
            lblStatus.Text = "Email and access code are required.";
            return;
        }
        // Close also ends a form shown with Show rather than ShowDialog, where setting
        // DialogResult alone does not close it.
        DialogResult = DialogResult.OK;
        Close();
    }
}
