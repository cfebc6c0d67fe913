/*
 * Runs a tray-resident window that hosts a WebView2 browser pointed at a local HTTP server on port
 * 61907, which serves files from a "server" folder beside the executable. Startup goes
 * constructor, then InitializeAsync, which starts the server and the browser, then
 * NavigationCompleted, which stores the control and form in AppData and runs StartUp.run.
 * Minimizing or a user close hides the form to the tray; the tray icon and its Open item bring it
 * back, and Exit stops the server and ends the app. Messages posted by the page are parsed into a
 * command and a payload and dispatched to other classes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;

namespace Jellyfish_Connect
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Set only by InitializeAsync; it stays null if every start attempt fails.
        /// </summary>
        private HttpServer jfcServer;

        private Boolean serverStarted = false;

        /// <summary>
        /// Separate resource manager used by Form_Resize to reload the window icon from the form's
        /// resources.
        /// </summary>
        private System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));

        public Form1()
        {
            // Must run first so that webview exists before InitializeAsync uses it.
            InitializeComponent();

            // Not awaited: it runs synchronously up to its first await, so the server start, any
            // restart and the temp-folder cleanup happen inside this constructor.
            InitializeAsync();

            // Place the window in the top-right corner of its screen.
            this.StartPosition = FormStartPosition.Manual;

            foreach (Screen screen in Screen.AllScreens)
            {
                // Picks the screen holding the current location; if none holds it, the location is
                // left as is.
                if (screen.Bounds.Contains(this.Location))
                {
                    int pad = 50;
                    // On a 1920x1080 screen at the origin with a 566-pixel-wide form, this gives
                    // (1304, 50).
                    this.Location = new Point(screen.Bounds.Right - this.Width - pad, screen.Bounds.Top + pad);
                    break;
                }
            }

            // event handler for when the form window resizes.
            this.Resize += new System.EventHandler(Form_Resize);


        }

        private void Form_Resize(Object sender, EventArgs e)
        {
            if (this.WindowState.Equals(FormWindowState.Minimized))
            {
                // hiding form when minimized and restricting minimize/close box when hidden
                this.Hide();

                // Hiding the caption buttons while hidden means the form shows no close or
                // minimize control until restored.
                this.ControlBox = false;
                this.MinimizeBox = false;
            }
            else
            {
                // re-enabling minimize/close box and changing icon when the form becomes visible
                this.ControlBox = true;
                this.MinimizeBox = true;
                // Restored windows reload the icon from resources.
                this.Icon = ((System.Drawing.Icon)(this.resources.GetObject("$this.Icon")));
            }

            // Subtracting the control's own offset keeps it filling the client area: a 550x690
            // client minus (0, -3) gives 550x693, reaching the bottom edge from y = -3.
            webview.Size = this.ClientSize - new Size(webview.Location);
        }

        /// <summary>
        /// Wired to the tray icon's MouseDown. A form hidden by minimizing stays in the Minimized
        /// state, so this does nothing then and only the Open menu item restores it.
        /// </summary>
        private void notifyIcon_MouseClick(System.Object sender, EventArgs e)
        {
            if (this.WindowState.Equals(FormWindowState.Normal))
            {
                this.Show();
                // TopMost brings the window to the front; Form_LostFocus clears it on deactivation
                // so it does not stay above other windows.
                this.TopMost = true;
            }
        }

        private void openMenuItem_Click(System.Object sender, EventArgs e)
        {
            this.Show();
            // Setting Normal after Show raises Resize, whose else branch restores the caption
            // buttons and icon.
            WindowState = FormWindowState.Normal;
            this.TopMost = true;
        }

        private void Form_LostFocus(Object sender, EventArgs e)
        {
            // Runs on Deactivate.
            this.TopMost = false;
        }

        private void Form_Close(System.Object sender, FormClosingEventArgs e)
        {
            // A user's close is turned into minimize-to-tray, and the cancel keeps the form alive.
            // Any other close, such as sign-out, shutdown or Application.Exit, goes ahead.
            if (e.CloseReason != CloseReason.UserClosing)
            {
                return;
            }
            this.WindowState = FormWindowState.Minimized;

            // Runs the minimize handling directly so the form hides and loses its caption buttons
            // before the close is cancelled.
            Form_Resize(sender, e);
            e.Cancel = true;
        }

        private void ExitApp(Object sender, EventArgs e)
        {
            // Clean server
            try
            {
                // If the server was never created or Stop throws, the error is logged and exit
                // still proceeds.
                this.jfcServer.Stop();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.LogWrite("Could not stop connect server with error: " + ex.Message);
            }

            // CleanNotifyIcon
            if (Application.MessageLoop)
            {
                // WinForms app
                this.notifyIcon.Visible = false;
                // Disposing with true also disposes the components container, which owns the tray
                // icon.
                Dispose(true);
                // The close this raises is not a user close, so Form_Close lets it through.
                Application.Exit();
            }

        }

        async void InitializeAsync()
        {
            LogWriter.Instance.LogWrite("Starting up server");

            // Attempt to init server for 3 times
            int attempts = 0;
            do
            {
                try
                {
                    // The port here must match the address loaded into the browser below.
                    jfcServer = new HttpServer(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\server", 61907);
                    // Reached only when the server constructor did not throw.
                    serverStarted = true;
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.LogWrite("Failed to start server with error: " + ex.Message);
                }
                finally
                {
                    // Counts every attempt; on the third failure restartApp ends the process, so
                    // the loop never continues past it.
                    attempts += 1;

                    if (attempts >= 3 && !serverStarted) 
                    {
                        LogWriter.Instance.LogWrite("Failed to start local http server, will attempt to relaunch the app");
                        restartApp();
                    }
                }
            }
            while (!serverStarted && attempts < 3);

            // Guards the browser setup against a missing server.
            if (!serverStarted)
            {
                return;
            }


            try
            {
                // Set up WebView2
                CoreWebView2EnvironmentOptions options = null;
                
                // GetTempPath ends with a separator, so plain concatenation yields a subfolder of
                // the temp directory.
                string tempDir = Path.GetTempPath();
                string webviewDir = tempDir + "EBWebView";

                // attempt to clean web views
                if (Directory.Exists(webviewDir))
                {
                    // Deleting WebView2's data folder under the user data folder gives each launch
                    // fresh browser profile data; a failure here falls into the catch and restarts
                    // the app.
                    Directory.Delete(webviewDir, true);
                }

                LogWriter.Instance.LogWrite("Creating webview in: " + tempDir);
                // A null browser folder selects the installed WebView2 runtime, and the temp
                // directory becomes the user data folder.
                var webviewEnvironment = await CoreWebView2Environment.CreateAsync(null, tempDir, options);
                

                // Must finish before Source is set; otherwise setting Source would initialize the
                // control with a default environment instead of this one.
                await webview.EnsureCoreWebView2Async(webviewEnvironment);
                // Raised for every completed navigation, including reloads, so StartUp.run runs
                // each time the page loads.
                webview.NavigationCompleted += new EventHandler<CoreWebView2NavigationCompletedEventArgs>(WebView2Control_NavigationCompleted);
                webview.WebMessageReceived += new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(RegisterJSListenersAsync);
                webview.Source = new Uri("http://localhost:61907", UriKind.Absolute);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.LogWrite("Failed to initialize webview with error: " + ex.Message + "\n Will attempt to restart application");
                restartApp();
            }
        }

        void restartApp() 
        { 
            // The new instance starts before this one exits. Application.Exit would not end this
            // one from the constructor, where no message loop runs yet.
            Process.Start(System.Windows.Forms.Application.ExecutablePath);
            this.notifyIcon.Visible = false;
            // Exits immediately without running the form's closing handlers.
            Environment.Exit(0);
        }

        private async void WebView2Control_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Shares the control and its form through the AppData singleton before startup logic
            // runs.
            AppData.Instance.webView = webview;
            AppData.Instance.webViewForm = this;

            // Marks this run as a normal, non-debug session.
            AppData.Instance.isDebug = false;

            await StartUp.run();
        }

        private async void RegisterJSListenersAsync(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {

            // Page messages take the form "command payload", split at the first space.
            string message = e.TryGetWebMessageAsString();
            
            string body = "";
            JObject jsonObj = new JObject();
            int pos = -1;
            if ((pos = message.IndexOf(' ')) >= 0)
            {
                try 
                {
                    // Payload is parsed as a JSON object; with no space, jsonObj stays empty and
                    // body stays "".
                    jsonObj = JsonConvert.DeserializeObject<JObject>(message.Substring(pos + 1)); 
                } 
                catch (Exception ex) 
                { 
                    // A payload that is a JSON string rather than an object fails with a cast
                    // error; it is kept in body with its quotes trimmed, so getServiceWithSerial
                    // "X1" gives body X1. Other parse errors leave both defaults.
                    if (ex.Message.ToLower().Contains("unable to cast")) {
                        body = message.Substring(pos + 1).Trim('"');
                    }
                }
                
                // Leaves only the command name for the switch.
                message = message.Substring(0, pos);
            }

             switch (message) 
            {
                case "logError":
                    LogWriter.Instance.LogWrite("JS Error: " + jsonObj?.ToString());
                    break;

                case "gotoUpdates":
                    Process.Start("https://support.privaro.com/jellyfish-connect-for-windows");
                    break;

                case "setViewId":
                    // Records the page's current view, then refreshes the data for the views that
                    // need it.
                    AppData.angularViewID = body;

                    switch (AppData.angularViewID) 
                    {
                        case "shares":
                            await Shares.syncFrontEnd();
                            break;

                        case "advanced":
                            RemoteAccess.syncFrontEnd();
                            break;
                    }
                    
                    break;

                case "getServices":
                    await Setup.getServices();
                    break;

                case "connectService":
                case "connectRemoteService":
                    Setup.connectService(jsonObj);
                    break;

                case "disconnectService":
                    Setup.disconnectService(jsonObj);
                    break;

                case "openNetworkPreferences":
                    // Opens the Network Connections control panel; shell execute is needed to
                    // launch a .cpl file.
                    ProcessStartInfo startInfo = new ProcessStartInfo("NCPA.cpl");
                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);
                    break;

                case "getNetworkInterfaces":
                    await NetworkInterfaces.getNetworkInterfaces();
                    break;

                case "runManualSetup":
                    await Setup.runManualSetupAsync(jsonObj);
                    break;

                case "getServiceWithSerial":
                    await Setup.getServiceWithSerial(body);
                    break;

                case "getShares":
                    await Shares.syncFrontEnd();
                    break;

                case "selectShare":
                    // Expects an object payload with a "name" field.
                    Shares.openSelectedShare(jsonObj["name"].ToString());
                    break;

                case "setShareIsAutoMountEnabled":
                    Shares.setIsAutoMountEnabled(jsonObj);
                    break;

                case "setShareMountStatus":
                    await Shares.setMountStatus(jsonObj);
                    break;

                case "gotoJellyfishManager":
                    // This and the neighbouring cases open fixed addresses in the default browser.
                    Process.Start("http://jellyfish/");
                    break;

                case "gotoJellyfishMediaEngine":
                    Process.Start("http://jellyfish/media");
                    break;

                case "gotoSupportPortal":
                    Process.Start("https://support.privaro.com/");
                    break;

                case "openAppUrl":
                    Uri appUri;
                    // Only absolute http or https addresses are opened; anything else is ignored.
                    if (Uri.TryCreate(body, UriKind.Absolute, out appUri)
                        && (appUri.Scheme == Uri.UriSchemeHttp || appUri.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(appUri.AbsoluteUri);
                    }
                    break;

                case "setLaunchOnStartup":
                    // Boolean.Parse accepts only "true" or "false", case-insensitive.
                    AppData.launchOnStartup = Boolean.Parse(body);
                    break;

                case "installZeroTier":
                    RemoteAccess.installZeroTier();
                    break;

                case "uninstallZeroTier":
                    RemoteAccess.uninstallZeroTier();
                    break;

                case "connectToZeroTierNetwork":
                    RemoteAccess.connectToZeroTierNetwork(jsonObj["networkId"].ToString());
                    break;

                case "disconnectFromZeroTierNetwork":
                    RemoteAccess.disconnectFromZeroTierNetwork(jsonObj["networkId"].ToString());
                   break;

                case "getRemoteAccessStatus":
                    RemoteAccess.syncFrontEnd();
                    break;

                case "setShareSpotlightIndex":
                    // Recognised but deliberately ignored, so it is not logged as unhandled.
                    break;

                default:
                    // Unknown commands are logged and otherwise ignored.
                    LogWriter.Instance.LogWrite("Front end handler " + message + " not handled");
                    break;
            }
        }
    }
}
