/*
 * Borderless, always-on-top startup splash that fades in, paints a title, a tagline, a version
 * pill and a looping progress slice, and shows a status line with cycling dots. The constructor
 * starts the dot and fade timers, and OnLoad starts a shimmer timer that advances _progPos and
 * repaints the bar strip. OnPaint reads _progPos and _version on each repaint. SetStatus may be
 * called from any thread and swaps the text in front of the dots.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorlaRia;

/// <summary>Native Win32 splash shown while the app starts up.</summary>
public class SplashForm : Form
{
    private const string AppName = "TORLARIA";
    private readonly string _version;
    private Label _statusLabel = null!;
    private System.Windows.Forms.Timer _dotsTimer = null!;
    /// <summary>
    /// Cycles 0..3 and sets how many dots follow the status text.
    /// </summary>
    private int _dotState;
    private string _baseStatus;
    /// <summary>
    /// Grows by 4 per shimmer tick without bound; DrawProgressBar wraps it with a modulo.
    /// </summary>
    private int _progPos;

    public SplashForm(string version, string status = "Starting up")
    {
        _version = version;
        _baseStatus = status;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Width = 460;
        Height = 280;
        BackColor = Color.FromArgb(15, 23, 42); // slate-900
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        Opacity = 0;

        // Rounded corners
        Region = new Region(RoundedRect(0, 0, Width, Height, 9));

        Paint += OnPaint;

        _statusLabel = new Label
        {
            Text = _baseStatus + "...",
            ForeColor = Color.FromArgb(148, 163, 184),
            Font = new Font("Segoe UI", 9.25f),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Bottom,
            Height = 36,
            BackColor = Color.Transparent,
        };
        Controls.Add(_statusLabel);

        _dotsTimer = new System.Windows.Forms.Timer { Interval = 400 };
        _dotsTimer.Tick += (_, __) =>
        {
            // At 400 ms per tick the text goes through zero to three dots, one full cycle every
            // 1.6 s; the first tick drops the initial "..." to a single dot.
            _dotState = (_dotState + 1) % 4;
            _statusLabel.Text = _baseStatus + new string('.', _dotState);
        };
        _dotsTimer.Start();

        // Fade-in
        var fade = new System.Windows.Forms.Timer { Interval = 16 };
        fade.Tick += (s, e) =>
        {
            // At 0.08 per 16 ms tick, opacity reaches 1 on the 13th tick (12 × 0.08 = 0.96, then
            // clamped), about 0.2 s; the timer then stops and disposes itself.
            Opacity = Math.Min(1, Opacity + 0.08);
            if (Opacity >= 1) { fade.Stop(); fade.Dispose(); }
        };
        fade.Start();
    }

    public void SetStatus(string status)
    {
        // Re-runs on the UI thread when called from another thread, since label text must be set
        // on the thread that owns the control.
        if (InvokeRequired) { Invoke(new Action(() => SetStatus(status))); return; }
        _baseStatus = status;
        // Keeps the current dot count so the new text does not jump back to zero dots.
        _statusLabel.Text = status + new string('.', _dotState);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _dotsTimer?.Stop();
        _dotsTimer?.Dispose();
        base.OnFormClosing(e);
    }

    private void OnPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Background gradient (emerald glow)
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(Width / 2 - 140, 30, 280, 200);
            using var bgGradient = new PathGradientBrush(path)
            {
                CenterColor = Color.FromArgb(70, 14, 159, 110),
                SurroundColors = new[] { Color.FromArgb(0, 14, 159, 110) },
            };
            g.FillPath(bgGradient, path);
        }

        // Title
        using var titleFont = new Font("Segoe UI", 28, FontStyle.Bold);
        using var titleBrush = new SolidBrush(Color.White);
        using var accentBrush = new SolidBrush(Color.FromArgb(14, 159, 110));
        // The two words are measured separately so the pair can be centred as one line and the
        // second word drawn right after the first in the accent colour.
        var measureW = g.MeasureString("EVVARIX ", titleFont);
        var posW = g.MeasureString("POS", titleFont);
        var combined = measureW.Width + posW.Width;
        var x0 = (Width - combined) / 2;
        float titleY = 78;
        g.DrawString("EVVARIX ", titleFont, titleBrush, x0, titleY);
        g.DrawString("POS", titleFont, accentBrush, x0 + measureW.Width, titleY);

        // Tagline
        using var taglineFont = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        using var taglineBrush = new SolidBrush(Color.FromArgb(148, 163, 184));
        var tagline = "Offline-first point of sale";
        var tl = g.MeasureString(tagline, taglineFont);
        g.DrawString(tagline, taglineFont, taglineBrush, (Width - tl.Width) / 2, 140);

        // Version pill
        using var verFont = new Font("Segoe UI", 8.5f, FontStyle.Regular);
        var verStr = "v" + _version;
        var verM = g.MeasureString(verStr, verFont);
        // Adds 8 pixels of padding on each side; with a height of 22 and a radius of 11, the
        // pill's ends are full semicircles.
        var pillW = verM.Width + 16;
        var pillX = (Width - pillW) / 2;
        var pillY = 170;
        using var pillPath = RoundedRect(pillX, pillY, pillW, 22, 11);
        using var pillFill = new SolidBrush(Color.FromArgb(40, 14, 159, 110));
        using var pillBorder = new Pen(Color.FromArgb(80, 14, 159, 110), 1);
        using var verBrush = new SolidBrush(Color.FromArgb(167, 243, 208));
        g.FillPath(pillFill, pillPath);
        g.DrawPath(pillBorder, pillPath);
        g.DrawString(verStr, verFont, verBrush, pillX + 8, pillY + 4);

        DrawProgressBar(g, (Width - 200) / 2, 210f, 200f, 3f);
    }

    // Progress bar (minimal shimmer)
    private void DrawProgressBar(Graphics g, float barX, float barY, float barW, float barH)
    {
        using (var track = new SolidBrush(Color.FromArgb(30, 255, 255, 255)))
        using (var trackPath = RoundedRect(barX, barY, barW, barH, barH / 2))
        {
            g.FillPath(track, trackPath);
        }
        var seg = 60f;
        // The modulo wraps the left edge over barW + seg, so with a 200-wide bar the edge runs
        // from barX − 60 to barX + 199 and repeats every 260 units, which is 65 ticks or about 1 s
        // at 4 per 16 ms tick.
        using (var segPath = RoundedRect((barX + (_progPos % ((int)barW + (int)seg)) - seg), barY, seg, barH, barH / 2))
        using (var segBrush = new SolidBrush(Color.FromArgb(14, 159, 110)))
        {
            g.FillPath(segBrush, segPath);
        }
    }

    /// <summary>Repaint the moving progress slice without re-drawing the whole splash.</summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var shimmer = new System.Windows.Forms.Timer { Interval = 16 };
        shimmer.Tick += (_, __) =>
        {
            _progPos += 4;
            // Repaints only a fixed strip around the bar, so the title and pill are not redrawn on
            // each tick.
            Invalidate(new Rectangle(120, 205, 220, 12));
        };
        shimmer.Start();
    }

    private static GraphicsPath RoundedRect(float x, float y, float w, float h, float r)
    {
        var path = new GraphicsPath();
        // Each arc is a quarter circle of diameter 2r in one corner, going clockwise from the
        // top-left; CloseFigure and the arc joins supply the straight edges, so w and h should be
        // at least 2r.
        path.AddArc(x, y, r * 2, r * 2, 180, 90);
        path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
        path.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
        path.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static class NativeMethods
    {
        [DllImport("Gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        public static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);
    }
}
