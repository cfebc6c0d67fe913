using System.Linq;
using Jellyfish_Connect;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JellyfishConnect.Tests
{
    /// <summary>Against the NAS stand-in's Samba, with jellyfish pointing at NAS A.</summary>
    [Collection("app")]
    public class SharesTests
    {
        private readonly AppFixture app;

        public SharesTests(AppFixture app)
        {
            this.app = app;
            app.resetHosts("127.0.0.2\tjellyfish\tsharestation\tsmbshare\n");
            SyberioServerCommunication.Instance.serverFound = true;
            AppData.serverIpAddressOverride = "127.0.0.2";
        }

        [Fact]
        public void ListingLeavesOutIpcAndReadsAutoMountFromTheRememberedConnections()
        {
            // A remembered connection to \\jellyfish\media under Network\Y should mark media, and
            // only media, as auto-mount enabled.
            using (RegistryKey remembered = Registry.CurrentUser.CreateSubKey(@"Network\Y"))
            {
                remembered.SetValue("RemotePath", @"\\jellyfish\media");
            }
            try
            {
                JArray shares = JArray.FromObject(Shares.getAllShares());
                // IPC must not appear in the listing, so only the two disk shares remain; names
                // are sorted so the comparison does not depend on the order the server returns
                // them.
                Assert.Equal(new[] { "backups", "media" }, shares.Select(s => (string)s["name"]).OrderBy(n => n));
                Assert.True((bool)shares.Single(s => (string)s["name"] == "media")["isAutoMountEnabled"]);
                Assert.False((bool)shares.Single(s => (string)s["name"] == "backups")["isAutoMountEnabled"]);
            }
            finally
            {
                // Runs in finally because the registry outlives the test, and a leftover key would
                // change other tests' auto-mount results.
                Registry.CurrentUser.DeleteSubKeyTree(@"Network\Y");
            }
        }

        [Fact]
        public void AnErrorAnswerRetriesThroughIpcAndThenTheHostName()
        {
            // No route reaches 172.27.9.250 in the lab, so only the host name answers.
            AppData.serverIpAddressOverride = "172.27.9.250";
            // Recording the log length first means only lines written during this listing are
            // counted.
            long offset = app.logFileLength();
            JArray shares = JArray.FromObject(Shares.getAllShares());
            Assert.Equal(new[] { "backups", "media" }, shares.Select(s => (string)s["name"]).OrderBy(n => n));
            string written = app.logFileSince(offset);
            // The error answer is retried through IPC and then by host name, and the attempt line
            // for the address appears three times over that sequence.
            Assert.Equal(3, written.Split('\n').Count(l => l.Contains("Attempting to get shares from ip: 172.27.9.250")));
        }

        [Fact]
        public void TurningAutoMountOffForAShareThatIsNotMountedForgetsItsRememberedConnection()
        {
            using (RegistryKey remembered = Registry.CurrentUser.CreateSubKey(@"Network\Y"))
            {
                remembered.SetValue("RemotePath", @"\\jellyfish\media");
            }
            // Turning auto-mount off for a share that is not mounted should delete the whole
            // Network\Y key, and the pushed share list should show media as disabled.
            string log = app.postMessage("setShareIsAutoMountEnabled {\"name\":\"media\",\"isAutoMountEnabled\":false,\"isMounted\":false}", "script: window.setShares(");
            Assert.Contains("script: window.hideLoader()", log);
            Assert.False((bool)JArray.Parse(AppFixture.lastArgument(log, "setShares")).Single(s => (string)s["name"] == "media")["isAutoMountEnabled"]);
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Network\Y"));
        }

        [Fact]
        public void MountingAnExistingAndAMissingShareAndUnmounting()
        {
            // A profile that has no remembered connections yet.
            Registry.CurrentUser.DeleteSubKeyTree("Network", false);
            // With no Network key at all in HKCU, mounting media must still succeed and push a
            // fresh share list.
            string log = app.postMessage("setShareMountStatus {\"name\":\"media\",\"isMounted\":true,\"isAutoMountEnabled\":false}", "script: window.setShares(");
            Assert.Contains("script: window.showMessage(\"media was mounted successfully\")", log);
            Assert.Contains("script: window.hideLoader()", log);

            // An unknown share name yields an error message and no success message.
            log = app.postMessage("setShareMountStatus {\"name\":\"nope\",\"isMounted\":true,\"isAutoMountEnabled\":false}", "script: window.setShares(");
            Assert.Contains("script: window.showError(\"Could not mount nope\")", log);
            Assert.DoesNotContain("mounted successfully", log);

            // Unmounting pushes no new share list, so the wait ends on hideLoader instead of
            // setShares.
            log = app.postMessage("setShareMountStatus {\"name\":\"media\",\"isMounted\":false,\"isAutoMountEnabled\":false}", "script: window.hideLoader()");
            Assert.DoesNotContain("setShares", log);
        }
    }
}
