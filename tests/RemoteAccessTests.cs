/*
 * Drives the ZeroTier remote-access flow of RemoteAccess end to end in one ordered test: connect
 * before install, install, connect with a malformed id, connect, disconnect and uninstall. Each
 * step goes through the status helper, which marks the app's log, runs the action and parses the
 * JSON the app passes to window.setRemoteAccessStatus. Assertions then check both that payload and
 * the persisted Settings values. The steps share the state folder and Settings, so each depends on
 * the one before it.
 */
using System;
using System.IO;
using Jellyfish_Connect;
using Jellyfish_Connect.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JellyfishConnect.Tests
{
    /// <summary>Through the winget and zerotier-cli stand-ins, in the fixture's state folder.</summary>
    [Collection("app")]
    public class RemoteAccessTests
    {
        private const string networkId = "8056c2e21c000001";
        private readonly AppFixture app;

        public RemoteAccessTests(AppFixture app)
        {
            this.app = app;
        }

        /// <summary>
        /// Taking the mark before the action lets waitFor match only a setRemoteAccessStatus call
        /// made after it, not an earlier push; lastArgument extracts that call's argument text,
        /// which is parsed as a JSON object.
        /// </summary>
        private JObject status(Action action)
        {
            int from = app.mark();
            action();
            return JObject.Parse(AppFixture.lastArgument(app.waitFor(from, "script: window.setRemoteAccessStatus("), "setRemoteAccessStatus"));
        }

        [Fact]
        public void InstallJoinLeaveAndUninstall()
        {
            string state = Environment.GetEnvironmentVariable("ZEROTIER_STAND_IN_STATE");
            // Removing the folder named by ZEROTIER_STAND_IN_STATE and blanking both settings
            // starts the run not installed and not joined, whatever earlier runs left behind.
            if (Directory.Exists(state)) Directory.Delete(state, true);
            Settings.Default.isZeroTierInstalled = "";
            Settings.Default.zeroTierNetworkId = "";

            // Joining before installation must report ZeroTier as not installed and must not
            // persist the network id.
            JObject joinedFirst = status(() => RemoteAccess.connectToZeroTierNetwork(networkId));
            Assert.False((bool)joinedFirst["isZeroTierInstalled"]);
            Assert.Equal("", Settings.Default.zeroTierNetworkId);

            JObject installed = status(RemoteAccess.installZeroTier);
            Assert.Equal("true", Settings.Default.isZeroTierInstalled);
            Assert.Matches("^[0-9a-f]{10}$", (string)installed["hostId"]);

            // A malformed id is answered with an empty networkId instead of being joined.
            JObject badId = status(() => RemoteAccess.connectToZeroTierNetwork("not-a-network"));
            Assert.Equal("", (string)badId["networkId"]);

            JObject joined = status(() => RemoteAccess.connectToZeroTierNetwork(networkId));
            Assert.Equal(networkId, Settings.Default.zeroTierNetworkId);
            Assert.Equal("OK", (string)joined["networkStatus"]);

            JObject left = status(() => RemoteAccess.disconnectFromZeroTierNetwork(networkId));
            Assert.Equal("", (string)left["networkId"]);
            Assert.Equal("", (string)left["networkStatus"]);

            // Uninstalling resets isZeroTierInstalled to the empty string, the same value the test
            // starts from.
            JObject uninstalled = status(RemoteAccess.uninstallZeroTier);
            Assert.False((bool)uninstalled["isZeroTierInstalled"]);
            Assert.Equal("", Settings.Default.isZeroTierInstalled);
        }
    }
}
