/*
 * Points the system hosts file's server names at a server address, after setting up a chosen
 * network adapter, and then checks with a ping that the server answers. One lazily created
 * instance holds the settings that callers fill in before configureClient runs: the mode in
 * dbxType, the user number, and the client and server addresses. configureClient sets the adapter
 * through configureNetworkService and builds a rewritten hosts file in a temp file under the
 * common application data folder. It swaps that file into place, deletes the temp file, then pings
 * up to four times. removeServiceWithIPsFromHostsFile uses the same temp-file-and-swap path to
 * drop lines by address.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Net;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace Jellyfish_Connect
{
    public sealed class SyberioServerCommunication
    {
        /// <summary>
        /// The adapter being configured; configureClient and configureNetworkService dereference it
        /// without a null check, so it must be set before configureClient is called.
        /// </summary>
        public NetworkInterface selectedNetworkService;
        /// <summary>
        /// Result of the last configureClient run; true only after a ping to the server name
        /// succeeded.
        /// </summary>
        public bool serverFound = false;
        /// <summary>
        /// Mode selector compared against kUserIdKey, kIpaKey and dhcpKey; any other value makes
        /// configureNetworkService fall through to false.
        /// </summary>
        public string dbxType = kUserIdKey;
        public int userNumber = 9999;
        public string clientNetMask = "255.255.255.0";
        public string clientIpAddress = "000.000.000.000";
        /// <summary>
        /// An address equal to serverIpAddressDefault counts as "not given", so the derived or
        /// DHCP-based address is used instead.
        /// </summary>
        public string serverIpAddress = "0.0.0.0";
        public string serverIpAddressDefault = "0.0.0.0";
        /// <summary>
        /// Last octet of any server address built from the client address in createTempHostsFile.
        /// </summary>
        public int serverId = 250;

        public const string kUserIdKey = "userId";
        public const string kIpaKey = "ipa";
        public const string dhcpKey = "dhcp";
        /// <summary>
        /// DHCP-mode fallback read by createTempHostsFile; configureNetworkService overwrites it
        /// with the given server address or the adapter's network part.
        /// </summary>
        private string dhcpAddress = "192.168.0.";
        /// <summary>
        /// Relative to the System special folder, which is combined with it wherever the live hosts
        /// file is opened.
        /// </summary>
        private string hostsFilePath = @"drivers/etc/hosts";
        /// <summary>
        /// Scratch output for IPAddress.TryParse; only the success flag of each parse is used.
        /// </summary>
        IPAddress tIP;
        /// <summary>
        /// Read once when the instance is built, so later changes to AppData.Instance.isDebug don't
        /// affect this instance.
        /// </summary>
        bool isDebug = AppData.Instance.isDebug;

        private SyberioServerCommunication()
        {}

        /// <summary>
        /// Lazy&lt;T&gt; with its default mode is thread-safe, so exactly one instance is built, on
        /// the first read of Instance.
        /// </summary>
        private static readonly Lazy<SyberioServerCommunication> lazy = new Lazy<SyberioServerCommunication>(() => new SyberioServerCommunication());
        public static SyberioServerCommunication Instance { get { return lazy.Value; } }

        /// <summary>
        /// The default target is a host name, which resolves through the hosts entry written by
        /// createTempHostsFile. Any exception, including a failed name lookup, yields false rather
        /// than propagating.
        /// </summary>
        public bool pingServer(string ip = "jellyfish")
        {
            try
            {
                if (isDebug)
                {
                    LogWriter.Instance.LogWrite("Running Function: pingServer()\nFrom file: SyberioServerCommunication.cs");
                }

                bool retVal = false;
                using (Ping pingSender = new Ping())
                {
                    PingReply pingReply = pingSender.Send(ip);
                    retVal = (pingReply.Status == IPStatus.Success);
                }
                return retVal;
            } catch (Exception e)
            {
                Console.WriteLine("Failed to ping Jellyfish with error " + e.Message);
                return false;
            }
        }

        public void configureClient()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: configureClient()\nFrom file: SyberioServerCommunication.cs");
            }

            LogWriter.Instance.LogWrite("Configure client for:" + selectedNetworkService.Description);
            // Cleared first, so a server that no longer answers is not reported as found.
            serverFound = false;

            // Proceeds when the adapter has a description, or when the user number is still 9999.
            if (!String.IsNullOrEmpty(selectedNetworkService.Description) || userNumber == 9999)
            {
                if (configureNetworkService())
                {
                    // The live hosts file is replaced only if the temp file was written.
                    if (createTempHostsFile()) { replaceHostsFile(); }

                    // An MTU failure is logged and does not stop the server search.
                    if (!NetworkInterfaces.setMtu(selectedNetworkService))
                    {
                        LogWriter.Instance.LogWrite("ERROR: Failed to set mtu");
                    }

                    removeTempFiles();

                    // Shown in the web view before the pings, which block this thread.
                    postConfigurationProgressNotification("Finding your Jellyfish");
                    // Up to four pings, stopping at the first success.
                    for (int numTries = 0, maxTries = 4; numTries < maxTries; numTries++)
                    {
                        if (pingServer("jellyfish"))
                        {
                            serverFound = true;
                            LogWriter.Instance.LogWrite("SUCCESSS: Server initialized");
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the adapter already matches or was set, including result code 1, which
        /// still needs a reboot. Returns false on other codes, on an unknown mode, and in userId
        /// mode when the user number is unset.
        /// </summary>
        private bool configureNetworkService()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: configureNetworkService()\nFrom file: SyberioServerCommunication.cs");
            }

            // With exactly two unicast addresses the second is used; with any other count the
            // first is used, for both address and mask.
            UnicastIPAddressInformationCollection ipCollection = selectedNetworkService.GetIPProperties().UnicastAddresses;
            string adapterIpAddress = (ipCollection.Count == 2) ? ipCollection[1].Address.ToString() : ipCollection[0].Address.ToString();
            string adapterNetMask = (ipCollection.Count == 2) ? ipCollection[1].IPv4Mask.ToString() : ipCollection[0].IPv4Mask.ToString();

            if (dbxType.Equals(kUserIdKey))
            {
                if (userNumber != 9999)
                {
                    clientIpAddress = "172.27." + userNumber.ToString() + ".25";
                    // When address and mask already match, nothing is changed and the method
                    // returns true.
                    if (!clientIpAddress.Equals(adapterIpAddress) || !clientNetMask.Equals(adapterNetMask))
                    {
                        // Result codes: 0 set, 1 set but pending a reboot, any other value a
                        // failure.
                        int setIpResult = NetworkInterfaces.setNetworkInterface(clientIpAddress, clientNetMask, selectedNetworkService.Description);
                        if (setIpResult == 0)
                        {
                            LogWriter.Instance.LogWrite("Successfully configured network service, no reboot required");
                            return true;
                        }
                        else if (setIpResult == 1)
                        {
                            LogWriter.Instance.LogWrite("Successfully configured network service, reboot required");
                            return true;
                        }
                        else
                        {
                            LogWriter.Instance.LogWrite("Failed to set network adapter, error code: " + setIpResult.ToString());
                            return false;
                        }
                    }
                    return true;
                }
                else
                {
                    // No return here; control reaches the final return false.
                    LogWriter.Instance.LogWrite("ERROR: User ID was not set before trying to set adapter ip address");
                }
            }
            else if (dbxType.Equals(kIpaKey))
            {
                // In ipa mode clientIpAddress is used exactly as the caller set it.
                if (!clientIpAddress.Equals(adapterIpAddress) || !clientNetMask.Equals(adapterNetMask))
                {
                    int setIpResult = NetworkInterfaces.setNetworkInterface(clientIpAddress, clientNetMask, selectedNetworkService.Description);
                    if (setIpResult == 0)
                    {
                        LogWriter.Instance.LogWrite("Successfully configured network service, no reboot required");
                        return true;
                    }
                    else if (setIpResult == 1)
                    {
                        LogWriter.Instance.LogWrite("Successfully configured network service, reboot required");
                        return true;
                    }
                    else
                    {
                        LogWriter.Instance.LogWrite("Failed to set network adapter, error code: " + setIpResult.ToString());
                        return false;
                    }
                }
                return true;
            }
            else if (dbxType.Equals(dhcpKey))
            {
                if (!String.IsNullOrEmpty(selectedNetworkService.Description))
                {
                    bool adapterSetIpAddress = false;
                    string adapterDhcpIpAddress = "";

                    // If DHCP is already on, the current adapter address is taken. Otherwise DHCP
                    // is switched on and the address is read again.
                    if (selectedNetworkService.GetIPProperties().GetIPv4Properties().IsDhcpEnabled)
                    {
                        if (IPAddress.TryParse(adapterIpAddress, out tIP))
                        {
                            adapterDhcpIpAddress = adapterIpAddress;
                            adapterSetIpAddress = true;
                        } else
                        {
                            LogWriter.Instance.LogWrite("ERROR: Set ip address failed via DHCP, IpAddress not valid.");
                            return false;
                        }
                    }
                    else
                    {
                        int setDhcpState = NetworkInterfaces.setNetworkInterfaceDhcp(selectedNetworkService.Description);
                        if (setDhcpState == 0)
                        {
                            LogWriter.Instance.LogWrite("Successfully configured network service for DHCP, no reboot required");
                            if (selectedNetworkService.GetIPProperties().GetIPv4Properties().IsDhcpEnabled)
                            {
                                // Re-read after enabling; if the adapter doesn't yet report DHCP,
                                // or the result was 1 (reboot), adapterSetIpAddress stays false
                                // and the method returns false below.
                                adapterDhcpIpAddress = selectedNetworkService.GetIPProperties().UnicastAddresses[1].Address.ToString();
                                if (IPAddress.TryParse(adapterDhcpIpAddress, out tIP))
                                {
                                    adapterSetIpAddress = true;
                                }
                            }
                        }
                        else if (setDhcpState == 1)
                        {
                            LogWriter.Instance.LogWrite("Successfully configured network service for DHCP, reboot required");
                        }
                        else
                        {
                            LogWriter.Instance.LogWrite("Failed to set network adapter, error code: " + setDhcpState.ToString());
                            return false;
                        }
                    }
                    if (adapterSetIpAddress)
                    {
                        LogWriter.Instance.LogWrite("DHCP successfully set");

                        // An empty or default server address falls back to the adapter's network
                        // part below.
                        if (!String.IsNullOrEmpty(serverIpAddress) && !serverIpAddress.Equals(serverIpAddressDefault))
                        {
                            // A given server address that parses becomes dhcpAddress and is used
                            // as-is for the hosts entry.
                            if (IPAddress.TryParse(serverIpAddress, out tIP))
                            {
                                dhcpAddress = serverIpAddress;
                                return true;
                            }
                            else
                            {
                                LogWriter.Instance.LogWrite("ERROR: Set ip address failed via DHCP, did not get valid ip address");
                                return false;
                            }
                        }
                        else
                        {
                            string tmpNetworkPart = adapterDhcpIpAddress.Substring(0, adapterDhcpIpAddress.LastIndexOf("."));
                            if (IPAddress.TryParse(tmpNetworkPart, out tIP))
                            {
                                dhcpAddress = tmpNetworkPart;
                                return true;
                            }
                            else
                            {
                                LogWriter.Instance.LogWrite("ERROR: Set ip address failed via DHCP (advanced page), did not get valid ip address");
                                return false;
                            }
                        }
                    }
                    else
                    {
                        LogWriter.Instance.LogWrite("ERROR: Set ip address failed via DHCP, did not get valid ip address");
                        return false;
                    }
                }
                else
                {
                    LogWriter.Instance.LogWrite("ERROR: DHCP selected adapter is empty");
                    return false;
                }
            }
            return false;
        }

        private void postConfigurationProgressNotification(string progressText)
        {
            // The text is JSON-serialized, so quotes and backslashes become a valid JavaScript
            // string literal. The script call is not awaited.
            if (!String.IsNullOrWhiteSpace(progressText))
            {
                AppData.Instance.webView.ExecuteScriptAsync("window.setProgress(" + JsonConvert.SerializeObject(progressText) + ")");
            }
        }

        //MARK: jellyfish stuff

        /* jellyfish hosts file stuffs */
        public bool removeServiceWithIPsFromHostsFile(string[] ips)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: removeServiceWithIPsFromHostsFile()\nFrom file: SyberioServerCommunication.cs");
            }

            // True only if at least one line matched and the temp write, the swap and the temp
            // delete all succeeded. A missing hosts file gives false.
            bool foundService = false;
            string[] hostFileLines = readHostFileContents();
            if (hostFileLines != null)
            {
                List<string> tmpLines = new List<string>();
                foreach (var line in hostFileLines)
                {
                    bool skipLine = false;
                    foreach (var ip in ips)
                    {
                        // The line's address field must be the address itself, so 127.0.0.2 does
                        // not take the line of 127.0.0.20.
                        if (line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() == ip)
                        {
                            skipLine = true;
                            foundService = true;
                        }
                    }
                    if (!skipLine)
                    {
                        tmpLines.Add(line);
                    }
                }

                // With no matching line the hosts file is left untouched.
                if (foundService)
                {                    
                    // Short-circuiting means the swap is skipped if the temp write fails.
                    // removeTempFiles runs only when both the write and the swap succeeded; any
                    // failure reports false.
                    if (!(populateTempHostsFile(tmpLines.ToArray()) && replaceHostsFile()) || !removeTempFiles())
                    {
                        foundService = false;
                    }
                }
            }
            return foundService;
        }

        //MARK: hosts file stuff

        /* replace drivers/etc/hosts with new hosts file containing stuff
         * Currently overwrites existing hosts files. */
        private bool replaceHostsFile()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: replaceHostsFile()\nFrom file: SyberioServerCommunication.cs");
            }

            bool retVal = false;
            try
            {
                // The same temp path is used by populateTempHostsFile and removeTempFiles.
                string tempHostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jellyfish Connect\\.tmphosts");
                if (File.Exists(tempHostsPath))
                {
                    string hostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), hostsFilePath);
                    // File.Replace moves the temp file over the hosts file with no backup, so the
                    // temp file is gone afterwards. File.Delete on a missing file doesn't throw,
                    // so the later removeTempFiles still returns true. A missing hosts file makes
                    // Replace throw, which is caught below.
                    File.Replace(tempHostsPath, hostsPath, null);
                    retVal = true;
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("Failed to replace host file with error: " + e.Message);
            }
            return retVal;
        }

        /* get host file contents from drivers/etc/hosts */
        private string[] readHostFileContents()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: readHostFileContents()\nFrom file: SyberioServerCommunication.cs");
            }

            // tempHostsPath here holds the live hosts file path. Null is returned when it is
            // absent, and callers treat null as failure.
            string tempHostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), hostsFilePath);
            if (File.Exists(tempHostsPath))
            {
                string[] hostFileLines = File.ReadAllLines(tempHostsPath);
                return hostFileLines;
            } else { return null; }
        }

        //MARK: temp host file stuff

        /* temp hosts file */
        private bool createTempHostsFile()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: createTempHostsFile()\nFrom file: SyberioServerCommunication.cs");
            }

            bool success = false;

            /* configure ip for hosts file */
            string stringIpAddress = "";
            // Address order in DHCP mode: an explicit server address that parses, else
            // dhcpAddress. In other modes: an explicit server address, else one derived from
            // clientIpAddress.
            if (dbxType.Equals(dhcpKey))
            {
                if (!serverIpAddress.Equals(serverIpAddressDefault) && IPAddress.TryParse(serverIpAddress, out tIP))
                {
                    stringIpAddress = serverIpAddress;
                }
                else
                {
                    if (IPAddress.TryParse(dhcpAddress, out tIP))
                    {
                        stringIpAddress = dhcpAddress;
                    }
                }
            }
            else
            {
                if (!serverIpAddress.Equals(serverIpAddressDefault) && IPAddress.TryParse(serverIpAddress, out tIP))
                {
                    stringIpAddress = serverIpAddress;
                }
                else if (!String.IsNullOrEmpty(clientIpAddress))
                {
                    string[] ipAddresses = clientIpAddress.Split(new char[] { '.' });
                    if (ipAddresses.Length > 0)
                    {
                        string ipPart0 = ipAddresses[0];
                        string ipPart1 = ipAddresses[1];
                        string ipPart2 = ipAddresses[2];
                        if (dbxType.Equals(kUserIdKey))
                        {
                            stringIpAddress = ipPart0 + "." + ipPart1 + "." + userNumber.ToString() + "." + serverId.ToString();
                        }
                        else if (dbxType.Equals(kIpaKey))
                        {
                            stringIpAddress = ipPart0 + "." + ipPart1 + "." + ipPart2 + "." + serverId.ToString();
                        }
                    }
                }
            }

            // An empty or unparsable result skips all hosts work and returns false.
            if (!String.IsNullOrEmpty(stringIpAddress) && IPAddress.TryParse(stringIpAddress, out tIP))
            {
                string[] hostFileLines = readHostFileContents();
                if (hostFileLines != null)
                {
                    List<string> tmpLines = new List<string>();
                    foreach (var line in hostFileLines)
                    {
                        /* keep everything that is in the hosts file unless it 
                         * is one of the lines we are trying to write below */
                        if (line.Contains("jellyfish") || line.Contains("sharestation") || line.Contains("smbshare"))
                        {
                            continue;
                        }
                        if (!String.IsNullOrWhiteSpace(line))
                        {
                            tmpLines.Add(line);
                        }
                    }
                    tmpLines.Add(stringIpAddress + "\t" + "jellyfish" + "\t" + "sharestation" + "\t" + "smbshare");

                    if (populateTempHostsFile(tmpLines.ToArray()))
                    {
                        // Recorded as soon as the temp file is written, before replaceHostsFile
                        // runs.
                        AppData.connectedServerIp = stringIpAddress;
                        success = true;
                    }
                }
                else
                {
                    LogWriter.Instance.LogWrite("ERROR: drivers\\etc\\hosts file doesn't exist");
                }
            }
            else
            {
                LogWriter.Instance.LogWrite("ERROR: creating temp drivers\\etc\\hosts file app generated serverIpAddress is empty, it should not be");
            }
            return success;
        }

        /* populate .tmphosts with contents from hosts files */
        private bool populateTempHostsFile(string[] hostFileLines)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: populateTempHostsFile()\nFrom file: SyberioServerCommunication.cs");
            }

            bool retVal = false;
            // AppendLine writes Environment.NewLine after each line, so line endings are
            // normalized and the file ends with a newline.
            StringBuilder hostFileContents = new StringBuilder();
            foreach (var line in hostFileLines)
            {
                hostFileContents.AppendLine(line);
            }

            // CreateDirectory does nothing when the folder exists, so the write below always has a
            // folder to go into.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jellyfish Connect"));
            string tempHostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jellyfish Connect\\.tmphosts");
            try
            {
                File.WriteAllText(tempHostsPath, hostFileContents.ToString());
                LogWriter.Instance.LogWrite("SUCCESS: Created temphosts file with syberio modifications");
                retVal = true;
            }
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("ERROR: Failed to create temphosts file with error: " + e.Message);
            }
                        
            return retVal;
        }

        /* removing temp hosts file */
        private bool removeTempFiles()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: removeTempFiles()\nFrom file: SyberioServerCommunication.cs");
            }

            bool retVal = false;
            try
            {
                string tempHostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jellyfish Connect\\.tmphosts");
                // File.Delete doesn't throw when the file is absent, so this usually returns true
                // even after File.Replace moved the temp file away.
                File.Delete(tempHostsPath);
                retVal = true;
            } 
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("ERROR: Failed to delete temphosts file with error: " + e.Message);
            }
            return retVal;
        }
    }
}
