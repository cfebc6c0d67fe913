/*
 * Discovers servers advertised over Zeroconf, builds a JSON description of each and hands the list
 * to the embedded web page, then applies the connection choices the page sends back. getServices
 * and getServiceWithSerial resolve the advertised service type, fetch each host's info JSON over
 * HTTP and use addToService to append the local interface that reaches that address.
 * connectService, disconnectService and runManualSetupAsync write settings into the shared AppData
 * and SyberioServerCommunication state, then call configureClient or the hosts-file removal. They
 * report the result through window.* script calls. The success handlers end by running getServices
 * again, so the page's list shows the new connection state.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Http;
using Zeroconf;

namespace Jellyfish_Connect
{
    /// <summary>
    /// All members are static. The class keeps no state of its own beyond the shared HttpClient and
    /// the debug flag, and it works through the AppData and SyberioServerCommunication singletons.
    /// </summary>
    public class Setup
    {
        /// <summary>
        /// The flag is copied once, when the type is initialised, so later changes to
        /// AppData.Instance.isDebug have no effect here.
        /// </summary>
        private static bool isDebug = AppData.Instance.isDebug;
        /// <summary>
        /// One client is reused for every info request in this class.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public static async Task getServices()
        {
            //Run Logger
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: getServices()\nFrom file: Setup.cs");
            }

            // Holds one entry per distinct serial; further addresses of the same device are merged
            // into that entry.
            List<JObject> services = new List<JObject>();
            // When nothing answers, everything below is skipped: the page gets no setServices call
            // and serverFound keeps its earlier value.
            var jellyfish = await ZeroconfResolver.ResolveAsync("_syberio._tcp.local.");

            if (jellyfish.Count > 0)
            {
                // Becomes true only when at least one new entry passed both addToService and the
                // ping.
                bool isServerFound = false;
                foreach (var jelly in jellyfish)
                {
                    try
                    {
                        // A failed request or parse for one host is logged by the catch below, and
                        // the loop moves on to the next host.
                        JObject jfInfo = JObject.Parse(await client.GetStringAsync($"http://{jelly.IPAddress}/api/system/jellyfish/info"));
                        bool isNewServer = true;
                        foreach (var j in services)
                        {
                            if (j["serial"].Equals(jfInfo["serial"]))
                            {
                                // The loop stops only when the merge succeeds; if addToService
                                // fails, the reply is still tried as a new entry below.
                                if(addToService(j, jelly.IPAddress))
                                {
                                    isNewServer = false;
                                    break;
                                }
                        }
                        }

                        if (isNewServer)
                        {
                            // The && short-circuits, so no ping is sent when addToService fails.
                            // addToService has already changed jfInfo by then, but the entry is
                            // dropped if the ping returns false.
                            if (addToService(jfInfo, jelly.IPAddress) && SyberioServerCommunication.Instance.pingServer(jelly.IPAddress))
                            {
                                isServerFound = true;
                                services.Add(jfInfo);
                            }
                        }
                        
                    }
                    catch (Exception ex)
                    {
	                    LogWriter.Instance.LogWrite($"Failed to get list of Jellyfish services with error: {ex.Message}");
                    }
                }

                // Flags the entry whose address list holds the address of the current connection,
                // so the page can show it as connected.
                foreach (var service in services)
                {
                    var ipv4 = service["ipv4"].ToArray();
                    if (ipv4.Contains(AppData.connectedServerIp))
                    {
                        service["isConnected"] = true;
                    }
                }

                SyberioServerCommunication.Instance.serverFound = isServerFound;

                // The list is serialised twice: once to JSON text, then that text again as a
                // JavaScript string literal. The page receives a string to parse, for example
                // ["a"] arrives as "[\"a\"]".
                var serverList = JsonConvert.SerializeObject(services.ToArray());
                
                await AppData.Instance.webView.ExecuteScriptAsync("window.setServices(" + JsonConvert.SerializeObject(serverList) + ")");
            }
        }

        /// <summary>
        /// Takes the entry the page chose, with its serverIpAddress, clientIpAddress,
        /// netmaskOverride, useDhcp and optional selectedInterface fields. It copies them into the
        /// shared state, runs configureClient and reports the outcome by reading serverFound.
        /// </summary>
        public static void connectService(JObject service)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: connectService()\nFrom file: Setup.cs");
                LogWriter.Instance.LogWrite($"connect service: {JsonConvert.SerializeObject(service)}");
            }

            // Both flags stay set while the synchronous configuration runs and are cleared at the
            // end of this method.
            AppData.Instance.webViewForm.TopMost = true;
            AppData.Instance.preventFormFromHiding = true;

            string serverIp = (string)service["serverIpAddress"];
            string clientIp = (string)service["clientIpAddress"];
            string netmaskOverride = (string)service["netmaskOverride"];
            AppData.netmaskOverride = netmaskOverride;
            bool useDhcp = (bool)service["useDhcp"];
            JObject iNetInf = (JObject)service["selectedInterface"];
            // Without a selection, the first element of interfaces is used instead.
            if(iNetInf == null)
            {
                iNetInf = (JObject)service["interfaces"][0];
            }

            if (isDebug)
            {
                LogWriter.Instance.LogWrite($"server ip: {serverIp}\nclient ip: {clientIp}\nuse dhcp: {useDhcp}");
                if(iNetInf != null)
                {
                    LogWriter.Instance.LogWrite($"interface: {iNetInf["localizedDisplayName"]}");
                }
            }

            string iNetKey = iNetInf["interfaceDescription"].ToString();
            // When no local interface matches the description, the interface already stored on the
            // singleton stays selected.
            NetworkInterface iNet = NetworkInterfaces.getInterfaceWithDescription(iNetKey);
            if(iNet != null)
            {
                SyberioServerCommunication.Instance.selectedNetworkService = iNet;
            }

            // clientIpAddress is written only for a static address, so in DHCP mode any earlier
            // value is left in place.
            if (useDhcp)
            {
                SyberioServerCommunication.Instance.dbxType = SyberioServerCommunication.dhcpKey;
            }
            else
            {
                SyberioServerCommunication.Instance.dbxType = SyberioServerCommunication.kIpaKey;
                SyberioServerCommunication.Instance.clientIpAddress = clientIp;
            }

            AppData.serverIpAddressOverride = serverIp;
            SyberioServerCommunication.Instance.serverIpAddress = serverIp;
            SyberioServerCommunication.Instance.clientNetMask = netmaskOverride;

            // Every field above must be set before this call, because configureClient works from
            // the singleton's state.
            SyberioServerCommunication.Instance.configureClient();
            if (SyberioServerCommunication.Instance.serverFound)
            {
                // These handlers are async void and not awaited. This method therefore resets the
                // form flags once the handler reaches its first await, before the page callback
                // and the rescan finish.
                onConnectServiceComplete();
            }
            else
            {
                onConnectServiceFailed();
            }
            AppData.Instance.webViewForm.TopMost = false;
            AppData.Instance.preventFormFromHiding = false;
        }

        private static async void onConnectServiceComplete()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: onConnectServiceComplete()\nFrom file: Setup.cs");
            }
            await AppData.Instance.webView.ExecuteScriptAsync("window.onConnectServiceComplete()");
            await getServices();
        }

        private static async void onConnectServiceFailed()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: onConnectServiceFailed()\nFrom file: Setup.cs");
            }
            await AppData.Instance.webView.ExecuteScriptAsync("window.onConnectServiceFailed()");
        }

        /// <summary>
        /// Removes the hosts-file entries for every address in the entry's ipv4 array, then reports
        /// the result to the page.
        /// </summary>
        public static void disconnectService(JObject service)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: disconnectService()\nFrom file: Setup.cs");
            }

            AppData.Instance.webViewForm.TopMost = true;
            AppData.Instance.preventFormFromHiding = true;

            string[] ipv4 = service["ipv4"].ToObject<string[]>();
            if (SyberioServerCommunication.Instance.removeServiceWithIPsFromHostsFile(ipv4))
            {
                onDisconnectServiceComplete();
            }
            else
            {
                onDisconnectServiceFailed();
            }

            AppData.Instance.webViewForm.TopMost = false;
            AppData.Instance.preventFormFromHiding = false;
        }

        private static async void onDisconnectServiceComplete()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: onDisconnectServiceComplete()\nFrom file: Setup.cs");
            }
            // An empty value means the next getServices marks no entry as connected.
            AppData.connectedServerIp = "";

            // getAllShares gives null when the server's share list can't be had, e.g. when it is
            // out of reach; there is then nothing to unmount.
            var shares = Shares.getAllShares() ?? new object[0];
            // Only mounted shares are unmounted, one after another, each awaited before the next.
            foreach(var share in shares)
            {
                JObject tShare = JObject.FromObject(share);
                if((bool)tShare["isMounted"])
                {
                    await Shares.unmountShare(tShare);
                }
            }

            // The order is: tell the page, then resync its share list, then rescan servers.
            await AppData.Instance.webView.ExecuteScriptAsync("window.onDisconnectServiceComplete()");
            await Shares.syncFrontEnd();
            await getServices();
        }

        private static async void onDisconnectServiceFailed()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: onDisconnectServiceFailed()\nFrom file: Setup.cs");
            }
            await AppData.Instance.webView.ExecuteScriptAsync("window.onDisconnectServiceFailed()");
        }

        /// <summary>
        /// Unlike getServices, this reads the serial from the first TXT property set of each answer
        /// and fetches info only from matching hosts. Nothing here catches errors, so a failed
        /// request ends the returned task with that exception.
        /// </summary>
        public static async Task getServiceWithSerial(string serial)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: getServiceWithSerial()\nFrom file: Setup.cs");
            }
            LogWriter.Instance.LogWrite($"Get service with serial: {serial}");

            var jellyfish = await ZeroconfResolver.ResolveAsync("_syberio._tcp.local.");
            List<JObject> services = new List<JObject>();

            if (jellyfish.Count > 0)
            {
                foreach (var jelly in jellyfish)
                {
                    if (jelly.Services.TryGetValue("_syberio._tcp.local.", out IService service))
                    {
                        if (service.Properties[0].TryGetValue("serial", out string sn))
                        {
                            if (sn.Equals(serial))
                            {
                                JObject jService = JObject.Parse(await client.GetStringAsync($"http://{jelly.IPAddress}/api/system/jellyfish/info"));
                                // The result is ignored, so the entry is kept even if no interface
                                // could be appended.
                                addToService(jService, jelly.IPAddress);
                                services.Add(jService);
                            }
                        }
                    }
                }

                foreach (var service in services)
                {
                    var tIpv4 = service["ipv4"].ToArray();
                    // Only the entry holding the connected address is sent back, reduced to the
                    // first interface's first IPv4 address and its display name.
                    if (tIpv4.Contains(AppData.connectedServerIp))
                    {
                        var ipv4 = new List<string>();
                        ipv4.Add(service["interfaces"][0]["ipv4"][0].ToString());
                        var serviceJson =
                        new
                        {
                            interfaces = service["interfaces"],
                            localizedDisplayName = service["interfaces"][0]["localizedDisplayName"],
                            ipv4 = ipv4.ToArray()
                        };

                        var useDhcp = service["useDhcp"];
                        var jsonString = JsonConvert.SerializeObject(
                            new { serviceJson, selectedIp = service["interfaces"][0]["ipv4"], useDhcp });
                        // The payload is serialised twice, as in getServices, so the page receives
                        // a JSON string.
                        await AppData.Instance.webView.ExecuteScriptAsync($"window.onGetServiceWithSerial({JsonConvert.SerializeObject(jsonString)})");
                    }
                }
            }
        }

        /// <summary>
        /// Changes the passed object in place: it appends ipAddress to ipv4 and adds to interfaces
        /// a description of the local interface that is best for reaching that address. Any
        /// exception is logged and yields false. Because the address is appended first, a later
        /// failure can leave it in ipv4 without a matching interface.
        /// </summary>
        private static bool addToService(JObject jellyfish, string ipAddress)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: addToService()\nFrom file: Setup.cs");
            }

            try
            {
                JArray ipv4Array = (JArray)jellyfish["ipv4"];
                ipv4Array.Add(ipAddress);
                JArray interfaces = (JArray)jellyfish["interfaces"];

                var bestNetworkInterface = NetworkInterfaces.GetBestNetworkInterface(IPAddress.Parse(ipAddress));
                // When the chosen local interface's name contains the text checked here, the entry
                // is marked remote, its display name is prefixed (for example "Lab" becomes
                // "Remote Lab") and this address becomes its serverIpAddress.
                bool isRemote = bestNetworkInterface.Name.ToLower().Contains("zerotier");
                if (isRemote)
                {
                    jellyfish["displayName"] = $"Remote {jellyfish["displayName"]}";
                    jellyfish["isRemote"] = true;
                    jellyfish["serverIpAddress"] = ipAddress;
                }
                else
                {
                    jellyfish["isRemote"] = false;
                }

                var uniIPinfo = bestNetworkInterface.GetIPProperties().UnicastAddresses;

                // With exactly two unicast addresses, the first goes to v4 and the second to v6.
                // With any other count, v4 is empty and v6 is the first address; with none,
                // indexing throws and the catch returns false.
                var v4 = uniIPinfo.Count == 2 ? uniIPinfo[0].Address.ToString() : "";
                var v6 = uniIPinfo.Count == 2 ? uniIPinfo[1].Address.ToString() : uniIPinfo[0].Address.ToString();

                // mtu and useDhcp both come from the interface's IPv4 properties.
                var obj =
                    new
                    {
                        ipv6 = v4,
                        displayName = isRemote ? "Virtual Port" : bestNetworkInterface.Description,
                        interfaceDescription = bestNetworkInterface.Description,
                        serviceName = bestNetworkInterface.Name,
                        networkInterfaceType = bestNetworkInterface.NetworkInterfaceType,
                        mtu = bestNetworkInterface.GetIPProperties().GetIPv4Properties().Mtu,
                        macAddress = bestNetworkInterface.GetPhysicalAddress().ToString(),
                        ipv4 = new string[] { ipAddress },
                        ipv6s = new string[] { v6 },
                        useDhcp = bestNetworkInterface.GetIPProperties().GetIPv4Properties().IsDhcpEnabled
                    };

                interfaces.Add(JObject.FromObject(obj));

                return true;
            }
            catch(Exception ex)
            {
	            LogWriter.Instance.LogWrite($"Failed to create object for service with error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Applies the page's manual settings to the singleton, runs configureClient and reports
        /// success or not-found.
        /// </summary>
        public static async Task runManualSetupAsync(JObject settings)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: runManualSetupAsync()\nFrom file: Setup.cs");
                LogWriter.Instance.LogWrite($"Run manual setup with settings\n:{settings}");
            }

            SyberioServerCommunication lInstance = SyberioServerCommunication.Instance;

            // An override is only written when given and non-empty, so one set earlier stays in
            // force otherwise.
            if (settings["serverIpOverride"] != null && !string.IsNullOrEmpty(settings["serverIpOverride"].ToString()))
            {
                AppData.serverIpAddressOverride = settings["serverIpOverride"].ToString();
            }
            if (settings["netmaskOverride"] != null && !string.IsNullOrEmpty(settings["netmaskOverride"].ToString()))
            {
                AppData.netmaskOverride = settings["netmaskOverride"].ToString();
            }

            // "direct" uses the port number as userNumber, and "ipAddress" sets a static client
            // address. "dhcp" is applied only when a server override exists, from this call or an
            // earlier one. Any other value leaves dbxType unchanged.
            if (settings["networkInterfaceType"].ToString().Equals("direct"))
            {
                lInstance.dbxType = SyberioServerCommunication.kUserIdKey;
                lInstance.userNumber = (int)settings["directPortNumber"];
            }
            else if (settings["networkInterfaceType"].ToString().Equals("ipAddress"))
            {
                lInstance.dbxType = SyberioServerCommunication.kIpaKey;
                lInstance.clientIpAddress = settings["clientIpAddress"].ToString();
            }
            else if (settings["networkInterfaceType"].ToString().Equals("dhcp") && !String.IsNullOrEmpty(AppData.serverIpAddressOverride))
            {
                lInstance.dbxType = SyberioServerCommunication.dhcpKey;
                lInstance.serverIpAddress = AppData.serverIpAddressOverride;

            }

            // This lookup passes the interface's serviceName, while connectService passes
            // interfaceDescription.
            var selectedNetworkService = NetworkInterfaces.getInterfaceWithDescription(settings["selectedInterface"]["serviceName"].ToString());
            if (selectedNetworkService != null)
            {
                lInstance.selectedNetworkService = selectedNetworkService;
            }

            lInstance.configureClient();

            if (lInstance.serverFound)
            {
                await onManualSetupCompleteAsync();
            }
            else
            {
                // The "manual" label tells the page which setup path failed.
                onServerNotFound("manual");
            }
        }

        private static async Task onManualSetupCompleteAsync()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: onManualSetupCompleteAsync()\nFrom file: Setup.cs");
            }

            await Alert.showCodeAsync("NOTE_MANUAL_SETUP_COMPLETE");
            // The bool is formatted inside single quotes, so the page receives the text 'True' or
            // 'False' rather than a JavaScript boolean.
            await AppData.Instance.webView.ExecuteScriptAsync($"window.onManualSetupComplete('{SyberioServerCommunication.Instance.serverFound}')");
            await Shares.syncFrontEnd();
            await getServices();
        }

        private static void onServerNotFound(string setupType)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: onServerNotFound()\nFrom file: Setup.cs");
            }
            // The call is not awaited, so this method returns before the script has run.
            // Serialising setupType turns "manual" into a quoted JavaScript string.
            AppData.Instance.webView.ExecuteScriptAsync("window.onServerNotFound(" + JsonConvert.SerializeObject(setupType) + ")");
        }
    }
}
