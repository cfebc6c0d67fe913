/*
 * Lists, looks up and reconfigures the machine's network adapters for a WebView front end. The
 * adapter list is built from NetworkInterface, filtered by description words and limited to IPv4
 * addresses, then pushed into the page as JSON through AppData's webView. Adapters are found
 * either by exact description or, through the IP Helper GetBestInterface call, by the route to a
 * remote address. Changes go through WMI for static IP or DHCP, the registry for adapter names,
 * and netsh run under PowerShell for the MTU. Every public method logs its own name first when the
 * shared debug flag is on.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace Jellyfish_Connect
{
    public static class NetworkInterfaces
    {
        /// <summary>
        /// An adapter is dropped from the front-end list when its description contains any of these
        /// words; the match is ordinal and case-sensitive.
        /// </summary>
        private static readonly string[] ignoreableAdapters = {"Virtual", "Loopback", "Bluetooth"};
        /// <summary>
        /// Shape sent to the page; the public fields serialize under these exact names, so the
        /// JavaScript side reads serviceName and ipAddress.
        /// </summary>
        private class Adapter
        {
            public string serviceName;
            public string[] ipAddress;
        }

        /// <summary>
        /// Read once, when the class is first initialized, so a later change to AppData's flag is
        /// not seen here.
        /// </summary>
        private static bool isDebug = AppData.Instance.isDebug;
        
        #region winapi
        /// <summary>
        /// Returns 0 on success or a Win32 error code, and writes the interface index through the
        /// ref argument.
        /// </summary>
        [DllImport("iphlpapi", EntryPoint = "GetBestInterface")]
        private static extern int GetBestInterface(uint dwDestAddr, ref uint pdwBestIfIndex);
        #endregion

        #region network
        /// <summary>
        /// Refreshing the front end currently amounts to resending the adapter list.
        /// </summary>
        public static async Task syncFrontEnd()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: syncFrontEnd()" + "\n" + "From file: NetworkInterfaces.cs");
            }

            await getNetworkInterfaces();
        }
        public static async Task getNetworkInterfaces()
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: getNetworkInterfaces()" + "\n" + "From file: NetworkInterfaces.cs");
            }

            List<Adapter> networkInterfaces = new List<Adapter>();
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var adapter in adapters)
            {
                Adapter tAdapter = new Adapter();
                tAdapter.serviceName = adapter.Description;

                // Passes the description's Contains as a method group, so the adapter is skipped
                // if any ignore word appears anywhere in it.
                if (!ignoreableAdapters.Any(tAdapter.serviceName.Contains))
                {
                    List<string> tIP = new List<string>();
                    foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                    {
                        // Only addresses whose family is InterNetwork are kept, so IPv6 entries
                        // are dropped and an adapter may end up with an empty array.
                        if (IPAddress.TryParse(ip.Address.ToString(), out var tAddress))
                        {
                            if (tAddress.AddressFamily.Equals(System.Net.Sockets.AddressFamily.InterNetwork))
                            {
                                tIP.Add(tAddress.ToString());
                            }
                        }
                    }

                    tAdapter.ipAddress = tIP.ToArray();


                    // Adapters with blank descriptions are left out even when they have addresses.
                    if (!String.IsNullOrWhiteSpace(tAdapter.serviceName))
                    {
                        networkInterfaces.Add(tAdapter);
                    }
                }
            }
            // The list becomes JSON text here and is then serialized a second time, so the script
            // receives one quoted, escaped string literal that the page must parse itself rather
            // than a live object.
            var jNetworkInterfaces = JsonConvert.SerializeObject(networkInterfaces);
            await AppData.Instance.webView.ExecuteScriptAsync("window.setNetworkInterfaces(" + JsonConvert.SerializeObject(jNetworkInterfaces) + ")");
        }

        /// <summary>
        /// Returns the first adapter whose Description equals desc exactly (ordinal,
        /// case-sensitive), or null when none matches.
        /// </summary>
        public static NetworkInterface getInterfaceWithDescription(string desc)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: getInterfaceWithDescription()" + "\n" + "From file: NetworkInterfaces.cs");
            }

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in networkInterfaces)
            {
                if (networkInterface.Description.Equals(desc))
                {
                    return networkInterface;
                }
            }

            return null;
        }

        public static NetworkInterface GetBestNetworkInterface(IPAddress remoteAddress)
        {

            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: GetBestNetworkInterface()" + "\n" + "From file: NetworkInterfaces.cs");
            }

            // GetAddressBytes gives the bytes in network order; reading the first four as a uint
            // keeps that byte layout in memory, which is the form the native call expects for an
            // IPv4 destination.
            uint ipAsUint = BitConverter.ToUInt32(remoteAddress.GetAddressBytes(), 0);
            uint ipInterfaceIndex = 0;
            int result = GetBestInterface(ipAsUint, ref ipInterfaceIndex);
            // A nonzero result is the Win32 error, surfaced as NetworkInformationException with
            // that code.
            if (result != 0) throw new NetworkInformationException(result);

            // Get the NetworkInterface for this index.
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // GetIPv4Properties is null for an adapter without IPv4, which is passed over.
                if (networkInterface.GetIPProperties().GetIPv4Properties()?.Index == ipInterfaceIndex)
                    return networkInterface;
            }

            // We can't get the interface, so throw.
            throw new InvalidOperationException($"Could not find best interface for {remoteAddress}.");
        }

        /// <summary>
        /// Returns the WMI EnableStatic return value (0 means success), or -1 when no IP-enabled
        /// adapter has this description or the call throws.
        /// </summary>
        public static int setNetworkInterface(string ipv4, string subnet, string interfaceDesc)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: setNetworkInterface()" + "\n" + "From file: NetworkInterfaces.cs");
            }

            ManagementClass networkConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            var ipEnabledAdapters = networkConfig.GetInstances().Cast<ManagementObject>()
                .Where(managementObject => (bool)managementObject["IPEnabled"]);
            foreach (ManagementObject o in ipEnabledAdapters)
            {
                // The parameter object is fetched and disposed for every enabled adapter,
                // including those that do not match.
                using (ManagementBaseObject setIP = o.GetMethodParameters("EnableStatic"))
                {
                    if (o["Description"].Equals(interfaceDesc))
                    {
                        try
                        {
                            setIP["IPAddress"] = new[] { ipv4 };
                            setIP["SubnetMask"] = new[] { subnet };

                            ManagementBaseObject newIP = o.InvokeMethod("EnableStatic", setIP, null);
                            // WMI hands back returnValue as a uint, so it is unboxed as uint
                            // before the int cast.
                            return (int)(uint)newIP["returnValue"];
                        }
                        catch (Exception ex)
                        {
                            // After a logged failure the loop goes on to the remaining adapters,
                            // so -1 is returned unless a later one with the same description
                            // succeeds.
                            LogWriter.Instance.LogWrite("Failed to set the network inteface " + interfaceDesc + " with exception: " + ex.Message);
                        }
                    }
                }
            }

            return -1;
        }

        public static int setNetworkInterfaceDhcp(string interfaceDesc)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: setNetworkInterfaceDhcp()" + "\n" + "From file: NetworkInterfaces.cs");
            }

            ManagementClass networkConfig = new ManagementClass("Win32_NetworkAdapterConfiguration");
            var ipEnabledAdapters = networkConfig.GetInstances().Cast<ManagementObject>()
                .Where(managementObject => (bool)managementObject["IPEnabled"]);
            foreach (ManagementObject o in ipEnabledAdapters)
            {
                if (o["Description"].Equals(interfaceDesc))
                {
                    try
                    {
                        ManagementBaseObject netParam = o.GetMethodParameters("SetDNSServerSearchOrder");
                        // A null search order makes the adapter take its DNS servers from DHCP
                        // again.
                        netParam["DNSServerSearchOrder"] = null;

                        // DHCP is switched on before the DNS order is cleared; only EnableDHCP's
                        // return value is reported, and the DNS call's result is not checked.
                        ManagementBaseObject dhcpIP = o.InvokeMethod("EnableDHCP", null, null);
                        ManagementBaseObject dhcpDNS = o.InvokeMethod("SetDNSServerSearchOrder", netParam, null);

                        return (int)(uint)dhcpIP["returnValue"];
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.LogWrite("Failed to set DHCP for network interface " + interfaceDesc + " with exception: " + ex.Message);
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// With no GUID, every matching adapter is renamed by replacing the marker text and true is
        /// returned once both registry walks finish. With a GUID, that adapter's connection name is
        /// set and then read back. A missing key makes OpenSubKey return null, and the resulting
        /// exception is logged and turned into false.
        /// </summary>
        public static bool renameNetworkInterface(string nicGuid = "")
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: renameNetworkInterface()" + "\n" + "From file: NetworkInterfaces.cs");
            }

            try
            {
                RegistryKey rk = Registry.LocalMachine;
                if (String.IsNullOrWhiteSpace(nicGuid))
                {
                    rk = rk.OpenSubKey(@"SYSTEM\ControlSet001\Enum\ROOT\NET\");
                    foreach (string regKey in rk.GetSubKeyNames())
                    {
                        // Opened writable so FriendlyName can be changed in place; every subkey is
                        // closed whether or not it was changed.
                        var adapterKey = rk.OpenSubKey(regKey, true);
                        string tNicDesc = adapterKey.GetValue("FriendlyName").ToString();
                        if (tNicDesc.Contains("ZeroTier"))
                        {
                            tNicDesc = tNicDesc.Replace("ZeroTier", "Jellyfish");
                            adapterKey.SetValue("FriendlyName", tNicDesc);
                        }
                        adapterKey.Close();
                    }
                    rk.Close();

                    rk = Registry.LocalMachine;
                    rk = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\");
                    foreach (string regKey in rk.GetSubKeyNames())
                    {
                        // The Descriptions subkey is skipped while every other subkey is treated
                        // as an adapter GUID with a Connection child.
                        if (!regKey.Equals("Descriptions"))
                        {
                            var connectionKey = rk.OpenSubKey(regKey + @"\Connection", true);
                            string tNicName = connectionKey.GetValue("Name").ToString();
                            if (tNicName.Contains("ZeroTier"))
                            {
                                // Only the longer phrase with the trailing word is replaced, so a
                                // name that holds the marker alone is written back unchanged.
                                tNicName = tNicName.Replace("ZeroTier One", "Jellyfish");
                                connectionKey.SetValue("Name", tNicName);
                            }
                            connectionKey.Close();
                        }
                    }
                    rk.Close();

                    return true;
                }
                else
                {
                    rk = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + nicGuid + @"\Connection", true);
                    rk.SetValue("Name", "Jellyfish");

                    // Reading the value back confirms the write; a mismatch falls through to
                    // false.
                    if (rk.GetValue("Name").Equals("Jellyfish"))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.LogWrite("Failed to rename network interface with guid " + nicGuid + " with exception:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Chooses a target MTU from the link speed, 1500 up to 1 Gbps and 9000 above it, applies
        /// it to both IPv4 and IPv6 through netsh, and returns true when nothing needed changing or
        /// netsh reported Ok.
        /// </summary>
        public static bool setMtu(NetworkInterface adapter)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: setMtu()" + "\n" + "From file: NetworkInterfaces.cs");
            }

            // Speed is in bits per second, so this is whole gigabits: 100 Mbps gives 0, 1 Gbps
            // gives 1, 10 Gbps gives 10.
            int speedInt = (int)(adapter.Speed / 1000000000);
            int adapterMtu = adapter.GetIPProperties().GetIPv4Properties().Mtu;
            int adapterIndex = adapter.GetIPProperties().GetIPv4Properties().Index;
            bool mtuSet = false;

            // Runs netsh inside PowerShell so Select-String can reduce its output to the line
            // holding the MTU.
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = @"netsh interface ipv4 show interface " + adapterIndex + @" | Select-String -Pattern 'MTU'",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process p = new Process {StartInfo = info};
            p.Start();

            // Standard output is read to the end before standard error.
            string output = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();
            p.Dispose();

            if (output.Contains("MTU") && String.IsNullOrWhiteSpace(error))
            {
                // For an MTU line whose text after the first colon is " 1500", splitting on spaces
                // puts "1500" at index 1; a change is flagged when this differs from the MTU that
                // .NET reports.
                mtuSet = !adapterMtu.Equals(Int32.Parse(output.Split(':')[1].Split(' ')[1]));
            }

            // A change is forced when the reported MTU is not the target for this speed, or when
            // netsh disagrees with .NET; for example a 10 Gbps adapter reporting 1500 gets 9000.
            if ((speedInt <= 1 && !adapterMtu.Equals(1500)) || (speedInt <= 1 && mtuSet))
            {
                adapterMtu = 1500;
                mtuSet = true;
            }
            else if ((speedInt > 1 && !adapterMtu.Equals(9000)) || (speedInt > 1 && mtuSet))
            {
                adapterMtu = 9000;
                mtuSet = true;
            }

            if (mtuSet)
            {
                output = "";
                error = "";

                // The same start info is reused with new arguments, and store=persistent keeps the
                // value after a restart.
                info.Arguments = @"netsh interface ipv4 set subInterface " + adapterIndex + @" mtu=" + adapterMtu + @" store=persistent ; netsh interface ipv6 set subInterface " + adapterIndex + @" mtu=" + adapterMtu + @" store=persistent";

                p = new Process { StartInfo = info };
                p.Start();

                output = p.StandardOutput.ReadToEnd();
                error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                p.Dispose();

                // Success is judged only by netsh printing Ok; anything else is logged together
                // with both outputs and returns false.
                if (output.Contains("Ok"))
                {
                    return true;
                }
                else
                {
                    LogWriter.Instance.LogWrite("Failed to set mtu for network interface " + adapter.Description + "\nWith output of: " + output + "\nAnd error output: " + error);
                    return false;
                }
            }
            else
                return true;
        }

        #endregion
    }
}
