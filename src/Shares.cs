/*
 * Lists the SMB shares of the server, marks each as mounted or set to auto-mount, and pushes the
 * list into the web view through window.setShares. The list is built from three sources: the
 * network share enumeration of the server, the volume labels of ready network drives, and the
 * remembered connections under HKCU\Network. Front-end requests arrive as JObjects carrying name,
 * isMounted and isAutoMountEnabled. setMountStatus maps or unmaps a drive with NetworkDrive, and
 * setIsAutoMountEnabled writes or deletes a registry entry; both end by resending the list through
 * syncFrontEnd. The last list built is kept in allShares on the lazily created singleton.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Jellyfish_Connect
{
    public sealed class Shares
    {
        #region Properties
        /// <summary>
        /// Lazy creation plus the private constructor below means Instance always returns the same
        /// single object, built on first use.
        /// </summary>
        private static readonly Lazy<Shares> lazy = new Lazy<Shares>(() => new Shares());
        /// <summary>
        /// Read once when the static fields initialize; later changes to AppData.Instance.isDebug
        /// are not seen by this class.
        /// </summary>
        private static bool isDebug = AppData.Instance.isDebug;

        private Shares() { }

        public static Shares Instance { get { return lazy.Value; } }
        /// <summary>
        /// Set by getAllShares to an array of ShareData. When share enumeration fails, getAllShares
        /// returns null without touching it, so the previous list stays.
        /// </summary>
        public Array allShares { get; set; }
        #endregion

        #region ShareData Class
        /// <summary>
        /// Serialized by JsonConvert for the front end, so its property names become the JSON keys
        /// name, connectionType, isMounted and isAutoMountEnabled. These are the same keys read
        /// back from the JObjects the front end sends. isMounted starts false and is only ever
        /// raised by getAllShares.
        /// </summary>
        private class ShareData
        {
            public ShareData() { }
            public ShareData(string shareName, string type, bool autoMountEnabled)
            {
                this.name = shareName;
                this.connectionType = type;
                this.isAutoMountEnabled = autoMountEnabled;
            }
            public string name { get; set; }
            public string connectionType { get; set; }
            public Boolean isMounted { get; set; }
            public Boolean isAutoMountEnabled { get; set; }
        }
        #endregion

        #region General Functions

        /// <summary>
        /// Serializes twice: first the array to JSON text, then that text to a quoted JSON string
        /// literal. The script therefore receives a string argument, not an object. If getAllShares
        /// returns null, the page receives the string "null".
        /// </summary>
        public static async Task syncFrontEnd()
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: syncFrontEnd()\nFrom file: Shares.cs");

            var shares = getAllShares();
            var jShares = JsonConvert.SerializeObject(shares);
            await AppData.Instance.webView.ExecuteScriptAsync("window.setShares(" + JsonConvert.SerializeObject(jShares) + ")");
        }

        
        /// <summary>
        /// An empty name does nothing. Otherwise the web view window is forced topmost and kept
        /// from hiding for the whole mount or unmount, including any alerts, and both flags are
        /// cleared afterwards. Only the mount path resends the list from here.
        /// </summary>
        public static async Task setMountStatus(JObject share)
        {
            if (isDebug)
            {
                LogWriter.Instance.LogWrite("Running Function: setMountStatus()\nFrom file: Shares.cs");
                LogWriter.Instance.LogWrite("Set share for " + share["name"] + " with mount status: " + share["isMounted"]);
            }

            //force webView Form to be top most
            if (!string.IsNullOrEmpty(share["name"].ToString()))
            {
                AppData.Instance.webViewForm.TopMost = true;
                AppData.Instance.preventFormFromHiding = true;
                if ((Boolean)share["isMounted"] == true)
                {
                    // smb
                    string localDrive = await mountShare(share);
                    // mountShare returns null on failure and has already shown its own error. So
                    // the success alert, hiding the loader and opening Explorer happen only for a
                    // real drive letter, while the list is resent either way.
                    if (!String.IsNullOrWhiteSpace(localDrive))
                    {
                        await Alert.showMessageAsync(share["name"] + " was mounted successfully");
                        await AppLoader.hide();
                        openSelectedShare(share["name"].ToString());
                    }
                    await syncFrontEnd();
                }
                else
                {
                    await unmountShare(share);
                }
                AppData.Instance.webViewForm.TopMost = false;
                AppData.Instance.preventFormFromHiding = false;
            }
        }

        /// <summary>
        /// Starts Explorer with the drive root that getDriveLetter finds by volume label, e.g.
        /// "Z:\".
        /// </summary>
        public static void openSelectedShare(string share)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: openSelectedShare()\nFrom file: Shares.cs");

            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                Arguments = getDriveLetter(share),
                UseShellExecute = false,
                FileName = "explorer.exe"
            };

            Process.Start(processStartInfo);
        }

        /// <summary>
        /// Maps \\jellyfish\&lt;name&gt; to a drive letter and returns it, e.g. "y:". The mapping
        /// is persistent only when auto-mount is enabled for the share. On any failure it logs the
        /// error, shows an error alert, hides the loader and returns null.
        /// </summary>
        public static async Task<string> mountShare(JObject share)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: mountShare()\nFrom file: Shares.cs");

            // For smb shares
            NetworkDrive nd = new NetworkDrive();
            try
            {
                nd.Force = false;
                nd.Persistent = (bool)share["isAutoMountEnabled"];
                // Reuses the letter of a remembered connection for this share if there is one.
                // Otherwise it takes the highest free letter: with C:, D: and Z: in use this
                // yields 'y', giving "y:".
                nd.LocalDrive = getNextAvailableDriveLetter(share["name"].ToString()) + ":";
                // checkForSavedCredentials returns true when no saved credential was found, so the
                // user is prompted only in that case.
                nd.PromptForCredentials = checkForSavedCredentials();
                nd.ShareName = @"\\jellyfish\" + share["name"];
                nd.SaveCredentials = false;
                nd.MapDrive();
                LogWriter.Instance.LogWrite("Drive " + share["name"] + " mapped successfully");

                return nd.LocalDrive;
            }
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("Failed to mount share " + share["name"] + " with error: " + e.Message);
                await Alert.showErrorAsync("Could not mount " + share["name"]);
                await AppLoader.hide();

                // LocalDrive already holds the letter chosen above, so clearing that remembered
                // connection lets a later mount attempt use it.
                if (e.Message.Contains("has a remembered connection"))
                {
                    await disconnectRememberedConnection(nd.LocalDrive);
                }

                return null;
            }
        }

        /// <summary>
        /// Runs cmdkey /list:jellyfish through PowerShell and reads both output streams to the end
        /// before waiting for exit. The result is inverted for use as PromptForCredentials. It is
        /// false only when nothing was written to the error stream and the output lists "Target:
        /// jellyfish". In every other case, including any error output, it is true.
        /// </summary>
        private static Boolean checkForSavedCredentials()
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: checkForSavedCredentials()\nFrom file: Shares.cs");

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "cmdkey /list:jellyfish",

                RedirectStandardOutput = true,
                RedirectStandardError = true,

                UseShellExecute = false,
                CreateNoWindow = true,
            };

            var p = new System.Diagnostics.Process()
            {
                StartInfo = psi
            };

            p.Start();

            string output = p.StandardOutput.ReadToEnd();
            string errors = p.StandardError.ReadToEnd();
            p.WaitForExit();
            p.Dispose();

            if (String.IsNullOrWhiteSpace(errors) && output.Contains("Target: jellyfish"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Force-unmaps the given letter without making the change persistent. A failure is only
        /// logged; no alert is shown and the loader stays as it is.
        /// </summary>
        private static async Task disconnectRememberedConnection(String driveLetter)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: disconnectRememberedConnection()\nFrom file: Shares.cs");

            try
            {
                NetworkDrive nd = new NetworkDrive();
                nd.Force = true;
                nd.Persistent = false;
                nd.LocalDrive = driveLetter;
                nd.UnMapDrive();
                LogWriter.Instance.LogWrite("Drive at letter" + driveLetter + " unmapped successfully");
                await AppLoader.hide();
            }
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("Failed to unmount share at letter " + driveLetter + " with error:" + e.Message);
            }
        }

        /// <summary>
        /// Finds the drive by its volume label and unmaps it with force, passing the share's
        /// auto-mount flag as Persistent. On failure it logs, shows an error alert and hides the
        /// loader.
        /// </summary>
        public static async Task unmountShare(JObject share)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: unmountShare()\nFrom file: Shares.cs");

            try
            {
                NetworkDrive nd = new NetworkDrive();
                nd.Force = true;
                nd.Persistent = (bool)share["isAutoMountEnabled"];
                nd.LocalDrive = getDriveLetter((string)share["name"]);
                nd.UnMapDrive();
                LogWriter.Instance.LogWrite("Drive " + share["name"] + " unmapped successfully");
                await AppLoader.hide();
            }
            catch (Exception e)
            {
                LogWriter.Instance.LogWrite("Failed to unmount share " + share["name"] + " with error:" + e.Message);
                await Alert.showErrorAsync("Could not unmount " + share["name"]);
                await AppLoader.hide();
            }
        }

        /// <summary>
        /// Returns the root of the first ready network drive whose volume label equals the name
        /// exactly and case-sensitively, e.g. "Z:\". It returns null when none matches, which is
        /// also the case for a disconnected drive.
        /// </summary>
        private static string getDriveLetter(string name)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: getDriveLetter()\nFrom file: Shares.cs");

            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo d in drives)
            {
                
                if (d.DriveType.Equals(DriveType.Network) && d.IsReady && d.VolumeLabel.Equals(name))
                {
                    return d.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// With a share name, it scans the subkeys of HKCU\Network, one per remembered drive
        /// letter, and returns the first letter whose RemotePath contains the name. The match is a
        /// substring test, so "media" also matches "\\jellyfish\media2". Failing that, it drops the
        /// lowercased first character of every existing drive root from z..a and returns the first
        /// letter left. With all 26 letters in use the list is empty and indexing it throws.
        /// </summary>
        private static char getNextAvailableDriveLetter(string share = null)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: getNextAvailableDriveLetter()\nFrom file: Shares.cs");

            if(share != null)
            {
                RegistryKey rk = Registry.CurrentUser;
                // CreateSubKey opens the Network key if it exists and creates it otherwise.
                rk = rk.CreateSubKey("Network");

                String[] keyNames = rk.GetSubKeyNames();

                foreach (var keyName in keyNames)
                {
                    
                   if((rk.OpenSubKey(keyName).GetValue("RemotePath").ToString().Contains(share)))
                    {
                        return keyName[0];
                    }
                   
                }
            }

            var letters = new List<char>() { 'z', 'y', 'x', 'w', 'v', 'u', 't', 's', 'r', 'q', 'p', 'o', 'n', 'm', 'l', 'k', 'j', 'i', 'h', 'g', 'f', 'e', 'd', 'c', 'b', 'a' };
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach (DriveInfo d in drives)
            {
                letters.Remove(d.Name.ToLower()[0]);
            }
            return letters.ToArray()[0];
        }

        /// <summary>
        /// While the server is not found, it returns an empty array. When share enumeration fails
        /// or yields nothing, it returns null and leaves allShares unchanged. Otherwise each share
        /// gets its auto-mount flag from the remembered connections and its mounted flag from the
        /// labels of ready network drives.
        /// </summary>
        public static Array getAllShares()
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: getAllShares()\nFrom file: Shares.cs");

            var shareList = new List<ShareData>();
            if (SyberioServerCommunication.Instance.serverFound)
            {
                String[] autoMounts = storedAutoMounts();

                // Get SMB share names
                String[] smbShares = getSmbShares();
                if (smbShares != null && smbShares.Length > 0)
                {
                    foreach (var share in smbShares)
                    {
                        if (!String.IsNullOrEmpty(share))
                        {
                            // autoMounts holds only the last path segment of each remembered
                            // RemotePath. A remembered connection to another host with the same
                            // share name therefore also counts, and the comparison is
                            // case-sensitive.
                            var d = new ShareData(share, "smb", autoMounts != null && autoMounts.Contains(share));
                            shareList.Add(d);
                        }
                    }
                } else
                {
                    return null;
                }

                // Get mounted smb shares
                String[] mountedShares = getMountedShares();
                if (mountedShares != null && mountedShares.Length > 0)
                {
                    // Update mounted smb shares
                    foreach (var share in shareList)
                    {
                        if (share.connectionType.Equals("smb") && mountedShares.Contains(share.name))
                        {
                            share.isMounted = true;
                        }
                    }
                    Instance.allShares = shareList.ToArray();
                    return shareList.ToArray();
                }
            }
            Instance.allShares = shareList.ToArray();
            return shareList.ToArray();
        }

        private static String[] getSmbShares(int attempts = 0)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: getSmbShares()\nFrom file: Shares.cs");

            GetNetShares netShares = new GetNetShares();
            String ip = !AppData.serverIpAddressOverride.Equals("0.0.0.0") ? AppData.serverIpAddressOverride : "jellyfish";

            GetNetShares.SHARE_INFO_1[] shareInfos = (attempts > 1) ? netShares.EnumNetShares(@"\\jellyfish\") : netShares.EnumNetShares(@"\\" + ip + @"\");

            LogWriter.Instance.LogWrite("Attempting to get shares from ip: " + ip);
            // A failed enumeration is signalled by a first entry whose name contains "ERROR". Only
            // IPC$ is left out of the result.
            if (!shareInfos[0].shi1_netname.Contains("ERROR") && shareInfos.Length > 0)
            {
                var smbShares = new List<String>();
                foreach (var share in shareInfos)
                {
                    // Do not count the IPC$ shares
                    if (!share.shi1_netname.Equals("IPC$"))
                    {
                        smbShares.Add(share.shi1_netname);
                    }
                }
                LogWriter.Instance.LogWrite("SUCCESS in retrieving smb shares");
                return smbShares.ToArray();
            } else if(attempts < 3)
            {
                // sometimes need to authorize IPC$ share before you can access
                try
                {
                    NetworkDrive nd = new NetworkDrive();
                    nd.Force = false;
                    nd.Persistent = true;
                    // An empty LocalDrive maps IPC$ without assigning a drive letter. If this
                    // mapping throws, null is returned at once and no further attempts are made.
                    nd.LocalDrive = "";
                    nd.PromptForCredentials = checkForSavedCredentials();
                    nd.ShareName = @"\\jellyfish\IPC$";
                    nd.SaveCredentials = false;
                    nd.MapDrive();
                    attempts++;
                    return getSmbShares(attempts); 
                } catch(Exception e)
                {
                    LogWriter.Instance.LogWrite("Failed to authorize to smb server with error: " + e.Message);
                    return null;
                }
            }
            else
            {
                LogWriter.Instance.LogWrite("Failed to get smb share list with " + shareInfos[0].shi1_netname);
                return null;
            }
        }

        /// <summary>
        /// Returns the text after the last backslash of each remembered RemotePath, e.g.
        /// "\\jellyfish\media" gives "media". A missing Network key or RemotePath value ends in the
        /// catch. Errors are written to the console, not the log, and null is returned.
        /// </summary>
        public static String[] storedAutoMounts()
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: storedAutoMounts()\nFrom file: Shares.cs");

            try
            {
                RegistryKey rk = Registry.CurrentUser;
                rk = rk.OpenSubKey(@"Network\\");

                String[] keyNames = rk.GetSubKeyNames();
                var hosts = new List<String>();
                foreach (var keyName in keyNames)
                {
                    String host = rk.OpenSubKey(keyName).GetValue("RemotePath").ToString();
                    host = host.Substring(host.LastIndexOf(@"\") + 1);
                    hosts.Add(host);
                }
                return hosts.ToArray();
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to get list of automounts with error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the volume labels of ready network drives; this list is what getAllShares
        /// compares share names against. It returns null only when there are no drives at all or an
        /// exception occurs.
        /// </summary>
        private static String[] getMountedShares()
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: getMountedShares()\nFrom file: Shares.cs");

            try
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                if (allDrives != null && allDrives.Length > 0)
                {
                    var names = new List<string>();
                    foreach (DriveInfo d in allDrives)
                    {
                        // A disconnected network drive is not ready and has no label to read.
                        if (d.DriveType.Equals(DriveType.Network) && d.IsReady)
                        {
                            names.Add(d.VolumeLabel);
                        }
                    }
                    return names.ToArray();
                }
                else
                {
                    return null;
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Failed to get the list of mounted shares with error: " + e.Message);
                return null;
            }

        }

        /// <summary>
        /// Being async void, callers cannot await it or observe its exceptions. Enabling writes the
        /// registry entry only when the front end reports the share as mounted, since the letter is
        /// taken from the live drive. Disabling always removes the entry. Both paths hide the
        /// loader and resend the list.
        /// </summary>
        public static async void setIsAutoMountEnabled(JObject share)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: setIsAutoMountEnabled()\nFrom file: Shares.cs");

            LogWriter.Instance.LogWrite("Set share " + share["name"] + " connect at launch " + share["isAutoMountEnabled"]);
            if ((Boolean)share["isAutoMountEnabled"] == true)
            {
                Boolean mounted = (Boolean)share["isMounted"];
                if (mounted == true)
                {
                    addAutomount(share);
                }
                await AppLoader.hide();
                await syncFrontEnd();
            }
            else
            {
                removeAutomount(share);
                await AppLoader.hide();
                await syncFrontEnd();
            }
        }

        /// <summary>
        /// Writes a subkey named by the share's current drive letter, e.g. "Z" from "Z:\". It
        /// carries RemotePath and the provider and connection values, the layout that
        /// storedAutoMounts and getNextAvailableDriveLetter read back.
        /// </summary>
        private static void addAutomount(JObject share)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: addAutomount()\nFrom file: Shares.cs");

            var storedShares = storedAutoMounts();

            // Skips shares that already have a remembered connection, so no second entry is
            // written. With none to read (null), the entry is written.
            if (storedShares == null || !storedShares.Contains(share["name"].ToString()))
            {
                RegistryKey rk = Registry.CurrentUser;
                rk = rk.CreateSubKey(@"Network");

                string subDriveLetter = getDriveLetter(share["name"].ToString()).Substring(0, 1);

                rk.CreateSubKey(subDriveLetter);

                // Reopens the subkey with write access, since the key returned by CreateSubKey
                // above is not kept.
                rk = rk.OpenSubKey(subDriveLetter, true);

                rk.SetValue("RemotePath", @"\\jellyfish\" + share["name"]);
                rk.SetValue("ProviderName", "Microsoft Windows Network");
                rk.SetValue("UserName", "");
                rk.SetValue("ConnectFlags", 0, RegistryValueKind.DWord);
                rk.SetValue("ConnectionType", 1, RegistryValueKind.DWord);
                rk.SetValue("DeferFlags", 1, RegistryValueKind.DWord);
                rk.SetValue("ProviderType", 2000, RegistryValueKind.DWord);
                rk.SetValue("UseOptions", new byte[0], RegistryValueKind.Binary);
            }
        }

        private static void removeAutomount(JObject share)
        {
            if (isDebug) LogWriter.Instance.LogWrite("Running Function: removeAutomount()\nFrom file: Shares.cs");

            RegistryKey rk = Registry.CurrentUser;
            rk = rk.CreateSubKey(@"Network");
            // Removes the entry for the share's current letter, or, when the share is not mounted,
            // for the letter of its remembered connection. The drive itself stays mapped.
            String subDriveLetter = (getDriveLetter(share["name"].ToString()) ?? getNextAvailableDriveLetter(share["name"].ToString()).ToString()).Substring(0, 1);
            // Passing false means a missing subkey is ignored rather than raising an exception.
            rk.DeleteSubKey(subDriveLetter, false);
        }

        #endregion

    }
}
