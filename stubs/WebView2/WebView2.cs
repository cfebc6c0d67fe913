// Stand-in for the Edge WebView2 control (Microsoft.Web.WebView2.WinForms), which has no Linux
// build. It runs no script: it shows a read-only log and a one-line input with a Post button.
// Setting Source GETs that URL and raises NavigationCompleted; ExecuteScriptAsync logs the script;
// a posted line is raised as WebMessageReceived, as the page's window.chrome.webview.postMessage
// would. Every log line also goes to standard output. Only the members the app uses are here.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private readonly TextBox logBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly TextBox input = new TextBox { Dock = DockStyle.Fill };
        private readonly Button post = new Button { Text = "Post", Dock = DockStyle.Right, Width = 60, ForeColor = SystemColors.ControlText, BackColor = SystemColors.Control };
        private Uri source;

        public WebView2()
        {
            Panel inputRow = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            inputRow.Controls.Add(input);
            inputRow.Controls.Add(post);
            Controls.Add(logBox);
            Controls.Add(inputRow);
            post.Click += (sender, e) => postInput();
            input.KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    postInput();
                }
            };
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public object CreationProperties { get; set; }

        public double ZoomFactor { get; set; } = 1;

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                navigate(value);
            }
        }

        public void BeginInit() { }

        public void EndInit() { }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            log("WebView2 stand-in ready, user data folder: " + environment.UserDataFolder);
            return Task.CompletedTask;
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            log("script: " + javaScript);
            // Always completes with the JSON text null, because no script runs. WebView2 completes
            // with the script's own result serialized as JSON.
            return Task.FromResult("null");
        }

        private async void navigate(Uri uri)
        {
            int status = 0;
            try
            {
                using (HttpClient client = new HttpClient())
                using (HttpResponseMessage response = await client.GetAsync(uri))
                {
                    status = (int)response.StatusCode;
                }
            }
            catch (Exception ex)
            {
                log("navigation to " + uri + " failed: " + ex.Message);
            }
            log("navigated to " + uri + " with status " + status);
            onUiThread(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status)));
        }

        private void postInput()
        {
            string message = input.Text;
            input.Clear();
            log("posted: " + message);
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }

        private void log(string line)
        {
            Console.WriteLine(line);
            onUiThread(() => logBox.AppendText(line + Environment.NewLine));
        }

        private void onUiThread(Action action)
        {
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
