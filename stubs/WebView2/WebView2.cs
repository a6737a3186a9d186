// Stand-in for the Microsoft Edge WebView2 runtime and its WinForms control, which exist only on
// Windows. There is no browser engine here: Navigate fetches the address for real (http, https, file)
// and shows the page's text; ExecuteScriptAsync runs nothing and shows each script it is given below it.
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2
    {
        private readonly TextBox view;

        internal CoreWebView2(TextBox view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        // Called on the UI thread, so the await resumes there and the event is raised on it.
        public async void Navigate(string uri)
        {
            bool isSuccess = true;
            string text;
            try
            {
                using (WebClient client = new WebClient())
                {
                    string page = await client.DownloadStringTaskAsync(new Uri(uri));
                    text = Regex.Replace(page, @"<(script|style)[\s\S]*?</\1>|<[^>]*>", "").Trim();
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                text = "Navigation to " + uri + " failed: " + ex.Message;
            }
            view.Text = text;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            view.AppendText(Environment.NewLine + Environment.NewLine + "[script] " + javaScript);
            return Task.FromResult("null");
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Panel
    {
        private readonly TextBox view = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };

        public WebView2() { Controls.Add(view); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        // What the control shows: the page's text and the scripts given to it.
        public override string Text { get => view.Text; set => view.Text = value; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(view);
            return Task.CompletedTask;
        }
    }
}
