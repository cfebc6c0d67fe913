/*
 * Covers the app's start-up and the front-end commands outside shares and remote access, using the
 * shared fixture's running form, log and message posting. Tests check the page served on port
 * 61907 and the initial data pushes, a separate HttpServer on 61908, error logging, and the
 * launch-on-startup Run value. They also cover which URLs openAppUrl passes on, unknown commands,
 * and the window's hide-on-close and tray reopen. Several checks poll or sleep because the
 * registry value and window state under Mono settle only after the call returns.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jellyfish_Connect;
using Jellyfish_Connect.Properties;
using Microsoft.Win32;
using Xunit;

namespace JellyfishConnect.Tests
{
    [Collection("app")]
    public class StartTests
    {
        private readonly AppFixture app;

        public StartTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void StartServesThePageAndPushesItsData()
        {
            // The start-up pushes happen once, when the fixture starts the app, so the whole log
            // is searched instead of waiting from a mark.
            string log = app.log;
            Assert.Contains("navigated to http://localhost:61907/ with status 200", log);
            Assert.Contains("script: window.setNetworkInterfaces(", log);
            Assert.Contains("script: window.setServices(", log);
            Assert.Contains("script: window.setShares(", log);
            Assert.Contains("script: window.setRemoteAccessStatus(", log);
        }

        [Fact]
        public async Task HttpServerServesIndexAndAnswers404ForWhatIsNotThere()
        {
            // A temporary folder holding only index.html serves as the web root, and the root URL
            // must map to that file.
            string root = Path.Combine(Path.GetTempPath(), "jellyfish-http-test");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "index.html"), "<p>hello</p>");
            HttpServer server = new HttpServer(root, 61908);
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    Assert.Equal("<p>hello</p>", await client.GetStringAsync("http://localhost:61908/"));
                    Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("http://localhost:61908/missing.html")).StatusCode);
                    // An encoded ../ path must not escape the root and gets the same 404 as any
                    // missing file.
                    Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("http://localhost:61908/..%2F..%2Fetc%2Fpasswd")).StatusCode);
                }
            }
            finally
            {
                // Stopped in finally so the port is released even when an assertion fails.
                server.Stop();
            }
        }

        [Fact]
        public void LogErrorWritesTheErrorToTheLogFile()
        {
            long offset = app.logFileLength();
            app.postMessage("logError {\"message\":\"boom\"}");
            string written = app.logFileSince(offset);
            Assert.Contains("JS Error:", written);
            Assert.Contains("boom", written);
        }

        /// <summary>The executable's value under HKCU\...\Run, once Mono's registry has written it out.</summary>
        private static object runValue(bool written)
        {
            // Reads up to 101 times, 100 ms apart (about 10 seconds), until the value's presence
            // matches written, then returns whatever was last read, so a timeout shows up as the
            // caller's assertion failing on that value.
            for (int tries = 0; ; tries++)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    // A missing Run key yields null through the null-conditional instead of
                    // throwing.
                    object value = key?.GetValue("Jellyfish Connect");
                    if ((value != null) == written || tries == 100)
                    {
                        return value;
                    }
                }
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void LaunchOnStartupIsSavedAndWrittenToTheRunKey()
        {
            app.postMessage("setLaunchOnStartup true");
            Assert.True(Settings.Default.launchOnStartup);
            // The Run value is the executable path wrapped in double quotes.
            Assert.Equal("\"" + Application.ExecutablePath + "\"", runValue(true));

            app.postMessage("setLaunchOnStartup false");
            Assert.False(Settings.Default.launchOnStartup);
            Assert.Null(runValue(false));
        }

        [Fact]
        public void OpenAppUrlHandsOnlyHttpUrlsToTheShell()
        {
            // Clears exceptions caught on the UI thread so only those raised by these messages
            // count; the list is locked because it is shared across threads.
            lock (app.uiExceptions) app.uiExceptions.Clear();
            app.postMessage("openAppUrl \"ftp://x\"");
            app.postMessage("openAppUrl \"relative/path\"");
            // The sleep gives the UI thread time to handle both posted messages before the list is
            // checked.
            Thread.Sleep(500);
            lock (app.uiExceptions) Assert.Empty(app.uiExceptions);

            // An https URL reaches Process.Start, which Mono cannot hand to a browser here.
            app.postMessage("openAppUrl \"https://support.example/\"");
            Thread.Sleep(500);
            // Exactly one Win32Exception, from the https URL, shows that neither the ftp nor the
            // relative URL reached Process.Start.
            lock (app.uiExceptions) Assert.IsType<Win32Exception>(Assert.Single(app.uiExceptions));
        }

        [Fact]
        public void UnknownCommandIsLoggedAndSpotlightIndexIgnored()
        {
            long offset = app.logFileLength();
            // setShareSpotlightIndex is accepted without logging, while the unknown command logs a
            // not-handled line.
            app.postMessage("setShareSpotlightIndex 2");
            app.postMessage("noSuchCommand {}");
            string written = app.logFileSince(offset);
            Assert.Contains("Front end handler noSuchCommand not handled", written);
            Assert.DoesNotContain("setShareSpotlightIndex", written);
        }

        [Fact]
        public async Task ClosingTheWindowHidesItAndTheTraysOpenShowsIt()
        {
            // Reads Visible through Invoke because the form belongs to the UI thread, retrying up
            // to 50 times 100 ms apart, and reports whether the expected state was reached.
            Func<bool, bool> becomes = shown =>
            {
                // Under Mono the window manager reports the new window state a moment later.
                for (int tries = 0; tries < 50 && (bool)app.form.Invoke(new Func<bool>(() => app.form.Visible)) != shown; tries++)
                {
                    Thread.Sleep(100);
                }
                return (bool)app.form.Invoke(new Func<bool>(() => app.form.Visible)) == shown;
            };
            app.form.Invoke(new Action(() => app.form.Close()));
            Assert.True(becomes(false));
            // A user close hides the form instead of disposing it, and the page server keeps
            // answering.
            Assert.False(app.form.IsDisposed);
            using (HttpClient client = new HttpClient())
            {
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("http://localhost:61907/")).StatusCode);
            }

            // The tray icon is private, so reflection reads the notifyIcon field; its first
            // context menu item reopens the window.
            NotifyIcon tray = (NotifyIcon)typeof(Form1).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app.form);
            app.form.Invoke(new Action(() => tray.ContextMenu.MenuItems[0].PerformClick()));
            Assert.True(becomes(true));

            // Windows closes the form at sign-out and shutdown, which the app must not hold up.
            FormClosingEventArgs shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            // OnFormClosing is invoked directly with a WindowsShutDown reason, and Cancel must
            // stay false so the close goes ahead.
            app.form.Invoke(new Action(() => typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app.form, new object[] { shutdown })));
            Assert.False(shutdown.Cancel);
        }
    }
}
