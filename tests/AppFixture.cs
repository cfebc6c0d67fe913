using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Jellyfish_Connect;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JellyfishConnect.Tests
{
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// The app as Program starts it, on a UI thread of its own under Xvfb, in a working directory
    /// whose drivers/etc/hosts is the file that name resolution reads (NSS_WRAPPER_HOSTS, set by
    /// tests/run). Messages are posted through the WebView2 stand-in's input and read back from its
    /// log.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        public const string keptHosts = "127.0.0.1\tlocalhost\n\n192.0.2.7\tprinter\n";

        public readonly string hostsPath;
        public readonly string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jellyfish Connect", "log.txt");
        public readonly List<Exception> uiExceptions = new List<Exception>();
        public Form1 form;
        private readonly TextBox logBox;
        private readonly TextBox input;
        private readonly Button post;
        private RecordingContext recording;

        /// <summary>
        /// The UI thread's context, keeping what the app's async void handlers throw, which Mono's
        /// WinForms context drops.
        /// </summary>
        private sealed class RecordingContext : SynchronizationContext
        {
            private readonly SynchronizationContext inner;
            private readonly List<Exception> thrown;

            public RecordingContext(SynchronizationContext inner, List<Exception> thrown)
            {
                this.inner = inner;
                this.thrown = thrown;
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                inner.Post(s =>
                {
                    try
                    {
                        callback(s);
                    }
                    catch (Exception e)
                    {
                        lock (thrown) thrown.Add(e);
                    }
                }, state);
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                inner.Send(callback, state);
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        public AppFixture()
        {
            hostsPath = Environment.GetEnvironmentVariable("NSS_WRAPPER_HOSTS") ?? Path.Combine(Path.GetTempPath(), "jellyfish-tests", "drivers", "etc", "hosts");
            string workDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(hostsPath), "..", ".."));
            Directory.CreateDirectory(Path.GetDirectoryName(hostsPath));
            resetHosts("");
            Directory.SetCurrentDirectory(workDir);
            Environment.SetEnvironmentVariable("ZEROTIER_STAND_IN_STATE", Path.Combine(workDir, "zerotier"));

            ManualResetEventSlim shown = new ManualResetEventSlim();
            Thread ui = new Thread(() =>
            {
                form = new Form1();
                form.Shown += (sender, e) => shown.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            shown.Wait();

            form.Invoke(new Action(() => recording = new RecordingContext(SynchronizationContext.Current, uiExceptions)));
            WebView2 webView = form.webview;
            logBox = webView.Controls.OfType<TextBox>().Single();
            Panel inputRow = webView.Controls.OfType<Panel>().Single();
            input = inputRow.Controls.OfType<TextBox>().Single();
            post = inputRow.Controls.OfType<Button>().Single();
            // StartUp's last call to the page.
            waitFor(0, "script: window.setRemoteAccessStatus(", 60);
        }

        public string log
        {
            get { return (string)form.Invoke(new Func<string>(() => logBox.Text)); }
        }

        public int mark()
        {
            return log.Length;
        }

        /// <summary>The log from mark on, once it holds text.</summary>
        public string waitFor(int from, string text, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            string since;
            while (!(since = log.Substring(from)).Contains(text))
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("No '" + text + "' in the stand-in's log:\n" + since);
                }
                Thread.Sleep(100);
            }
            return since;
        }

        /// <summary>Types message into the stand-in's input and clicks Post; waits for text when given.</summary>
        public string postMessage(string message, string text = null)
        {
            int from = mark();
            form.Invoke(new Action(() =>
            {
                SynchronizationContext.SetSynchronizationContext(recording);
                input.Text = message;
                // Raises the button's Click as a user's click does, also while the window is hidden.
                typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(post, new object[] { EventArgs.Empty });
            }));
            return text == null ? log.Substring(from) : waitFor(from, text);
        }

        /// <summary>The argument of the last call of window.function in log, a JSON string literal.</summary>
        public static string lastArgument(string log, string function)
        {
            string prefix = "script: window." + function + "(";
            string line = log.Split('\n').Last(l => l.StartsWith(prefix)).TrimEnd('\r');
            return JsonConvert.DeserializeObject<string>(line.Substring(prefix.Length, line.Length - prefix.Length - 1));
        }

        public long logFileLength()
        {
            return File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
        }

        public string logFileSince(long offset)
        {
            using (FileStream stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// nss_wrapper reads the hosts file again only when its modification second has changed,
        /// so a second passes first since the app's last lookup.
        /// </summary>
        public void resetHosts(string extraLines)
        {
            Thread.Sleep(1100);
            File.WriteAllText(hostsPath, keptHosts + extraLines);
        }

        public void Dispose()
        {
            form.Invoke(new Action(Application.ExitThread));
        }
    }
}
