// Plain stand-in for the Microsoft.Web.WebView2 control (the Edge WebView2 browser engine), which
// cannot run here. It holds only the members MainForm calls: it renders no page, shows the address
// it was sent to, and writes the scripts and host objects the page would receive to standard output.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string userDataFolder = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        private readonly Control _view;

        internal CoreWebView2(Control view) { _view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        internal string Source { get; private set; } = "about:blank";

        // No page opens windows here; the event exists for MainForm's handler.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void AddHostObjectToScript(string name, object rawObject)
        {
            Console.WriteLine("host object: " + name + " = " + rawObject.GetType().FullName);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine("script: " + javaScript);
            // Always gives "null" without running the script, while the real control returns the
            // script's result as JSON.
            return Task.FromResult("null");
        }

        public void Navigate(string uri)
        {
            Source = uri;
            _view.Text = uri;
            _view.Invalidate();
            // Raised at once inside Navigate, before it returns, while the real control raises it
            // later, after the page loads.
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2() { SetStyle(ControlStyles.ResizeRedraw, true); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored here, and the returned task is already complete.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void Reload()
        {
            CoreWebView2?.Navigate(CoreWebView2.Source);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Color.FromArgb(71, 85, 105),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
