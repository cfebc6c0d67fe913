using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Jellyfish_Connect.Properties;

namespace Jellyfish_Connect
{
    /// <summary>
    /// Lazy singleton holding the web view and the form that shows it. The static values that
    /// must outlive a restart are kept in Properties.Settings and saved when set.
    /// </summary>
    public sealed class AppData
    {
        private static readonly Lazy<AppData> lazy = new Lazy<AppData>(() => new AppData());

        private const string runKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private AppData() { }

        public static AppData Instance { get { return lazy.Value; } }

        public WebView2 webView;

        public Form webViewForm;

        public bool isDebug = false;

        public bool preventFormFromHiding = false;

        public static string angularViewID;

        public static string connectedServerIp
        {
            get { return Settings.Default.connectedServerIp; }
            set { saveSetting(nameof(connectedServerIp), value); }
        }

        public static string serverIpAddressOverride
        {
            get { return Settings.Default.serverIpAddressOverride; }
            set { saveSetting(nameof(serverIpAddressOverride), value); }
        }

        public static string netmaskOverride
        {
            get { return Settings.Default.netmaskOverride; }
            set { saveSetting(nameof(netmaskOverride), value); }
        }

        /// <summary>
        /// Also writes or deletes the executable's value under HKCU\...\Run, so Windows starts the
        /// app at sign-in.
        /// </summary>
        public static bool launchOnStartup
        {
            get { return Settings.Default.launchOnStartup; }
            set
            {
                saveSetting(nameof(launchOnStartup), value);

                using (RegistryKey runKey = Registry.CurrentUser.CreateSubKey(runKeyPath))
                {
                    if (value)
                    {
                        runKey.SetValue(Application.ProductName, "\"" + Application.ExecutablePath + "\"");
                    }
                    else
                    {
                        runKey.DeleteValue(Application.ProductName, false);
                    }
                }
            }
        }

        private static void saveSetting(string name, object value)
        {
            Settings.Default[name] = value;
            Settings.Default.Save();
        }
    }
}
