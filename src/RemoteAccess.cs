using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Jellyfish_Connect.Properties;

namespace Jellyfish_Connect
{
    /// <summary>
    /// Remote access through ZeroTier One: installed with winget, networks joined and left with
    /// zerotier-cli, both run through PowerShell. The state is kept in Properties.Settings.
    /// </summary>
    public static class RemoteAccess
    {
        private static bool isDebug = AppData.Instance.isDebug;

        public static void installZeroTier()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: installZeroTier()\nFrom file: RemoteAccess.cs");
            }

            if (runCommand("winget install --id ZeroTier.ZeroTierOne -e --silent", out string output))
            {
                Settings.Default.isZeroTierInstalled = "true";
                Settings.Default.Save();

                // The ZeroTier adapters are shown to the user under the Jellyfish name.
                NetworkInterfaces.renameNetworkInterface();
            }

            syncFrontEnd();
        }

        public static void uninstallZeroTier()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: uninstallZeroTier()\nFrom file: RemoteAccess.cs");
            }

            if (runCommand("winget uninstall --id ZeroTier.ZeroTierOne -e --silent", out string output))
            {
                Settings.Default.isZeroTierInstalled = "";
                Settings.Default.zeroTierNetworkId = "";
                Settings.Default.Save();
            }

            syncFrontEnd();
        }

        public static void connectToZeroTierNetwork(string networkId)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: connectToZeroTierNetwork()\nFrom file: RemoteAccess.cs");
            }

            runNetworkCommand("join", networkId, networkId);
        }

        public static void disconnectFromZeroTierNetwork(string networkId)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: disconnectFromZeroTierNetwork()\nFrom file: RemoteAccess.cs");
            }

            runNetworkCommand("leave", networkId, "");
        }

        /// <summary>
        /// Joins or leaves a network; zerotier-cli answers "200 join OK" or "200 leave OK" when
        /// done, and then the network to keep is saved.
        /// </summary>
        private static void runNetworkCommand(string command, string networkId, string savedNetworkId)
        {
            if (runCommand("zerotier-cli " + command + " " + networkId, out string output) && output.Contains("200 " + command + " OK"))
            {
                Settings.Default.zeroTierNetworkId = savedNetworkId;
                Settings.Default.Save();
            }

            syncFrontEnd();
        }

        /// <summary>
        /// Sends the page the install state, this machine's ZeroTier host id and the joined
        /// network with its status.
        /// </summary>
        public static void syncFrontEnd()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: syncFrontEnd()\nFrom file: RemoteAccess.cs");
            }

            bool isZeroTierInstalled = Settings.Default.isZeroTierInstalled == "true";
            string networkId = Settings.Default.zeroTierNetworkId;
            string networkStatus = "";
            string output;

            if (isZeroTierInstalled)
            {
                // "200 info <host id> <version> <status>"
                if (runCommand("zerotier-cli info", out output))
                {
                    string[] info = output.Split(' ');
                    if (info.Length > 2)
                    {
                        Settings.Default.zeroTierHostId = info[2];
                        Settings.Default.Save();
                    }
                }

                // "200 listnetworks <nwid> <name> <mac> <status> <type> <dev> <ZT assigned ips>"
                if (!String.IsNullOrEmpty(networkId) && runCommand("zerotier-cli listnetworks", out output))
                {
                    foreach (string line in output.Split('\n'))
                    {
                        string[] fields = line.Trim().Split(' ');
                        if (fields.Length > 5 && fields[2].Equals(networkId))
                        {
                            networkStatus = fields[5];
                        }
                    }
                }
            }

            var status = JsonConvert.SerializeObject(new
            {
                isZeroTierInstalled,
                hostId = isZeroTierInstalled ? Settings.Default.zeroTierHostId : "",
                networkId,
                networkStatus
            });
            // status is serialized again so the script receives it as a quoted string literal.
            AppData.Instance.webView.ExecuteScriptAsync("window.setRemoteAccessStatus(" + JsonConvert.SerializeObject(status) + ")");
        }

        /// <summary>
        /// Runs a command line through PowerShell; false, logged, when it fails.
        /// </summary>
        private static bool runCommand(string command, out string output)
        {
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = command,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process p = new Process { StartInfo = info })
            {
                p.Start();

                output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();

                if (p.ExitCode != 0 || !String.IsNullOrWhiteSpace(error))
                {
                    LogWriter.Instance.LogWrite("Command " + command + " failed with output: " + output + "\nAnd error output: " + error);
                    return false;
                }
                return true;
            }
        }
    }
}
