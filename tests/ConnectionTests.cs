using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Jellyfish_Connect;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JellyfishConnect.Tests
{
    /// <summary>In the fixture's working directory, whose drivers/etc/hosts is the tests' own.</summary>
    [Collection("app")]
    public class ConnectionTests
    {
        private const string nasALine = "127.0.0.2\tjellyfish\tsharestation\tsmbshare";
        /// <summary>
        /// keptHosts without its blank line: connect output is compared against this, so the blank
        /// line between the kept lines does not survive a connect.
        /// </summary>
        private static readonly string[] keptLines = { "127.0.0.1\tlocalhost", "192.0.2.7\tprinter" };
        private readonly AppFixture app;

        public ConnectionTests(AppFixture app)
        {
            this.app = app;
        }

        private static string service(string serverIp)
        {
            return "{\"serverIpAddress\":\"" + serverIp + "\",\"clientIpAddress\":\"127.0.0.1\",\"netmaskOverride\":\"255.0.0.0\",\"useDhcp\":false,\"interfaces\":[{\"interfaceDescription\":\"lo\"}]}";
        }

        [Fact]
        public void ConnectWritesTheServerLineKeepsTheOthersAndFailsWhereNoServerAnswers()
        {
            app.resetHosts("127.0.0.4\tjellyfish\n");
            int from = app.mark();
            // Waiting on the shared prefix ends on either Complete or Failed, and the assertion
            // then tells which one came.
            string log = app.postMessage("connectService " + service("127.0.0.2"), "script: window.onConnectService");
            Assert.Contains("script: window.onConnectServiceComplete()", log);
            Assert.Equal(keptLines.Concat(new[] { nasALine }), File.ReadAllLines(app.hostsPath));

            // Counted from the mark taken before connecting, so only a setServices sent after the
            // connect satisfies the wait.
            log = app.waitFor(from, "script: window.setServices(");
            JArray services = JArray.Parse(AppFixture.lastArgument(log, "setServices"));
            Assert.True((bool)services.Single(s => (string)s["serial"] == "JFA-0001")["isConnected"]);

            // No route reaches 172.27.9.250 in the lab. A second passes for nss_wrapper (resetHosts).
            Thread.Sleep(1100);
            log = app.postMessage("connectRemoteService " + service("172.27.9.250"), "script: window.onConnectService");
            Assert.Contains("script: window.onConnectServiceFailed()", log);
        }

        [Fact]
        public void DisconnectRemovesTheServiceLinesAndFailsWhenNoneIsThere()
        {
            app.resetHosts(nasALine + "\n127.0.0.3\tjellyfish\n127.0.0.20\ttwenty\n");
            int from = app.mark();
            string log = app.postMessage("disconnectService {\"ipv4\":[\"127.0.0.2\",\"127.0.0.3\"]}", "script: window.onDisconnectService");
            Assert.Contains("script: window.onDisconnectServiceComplete()", log);
            Assert.Equal(AppFixture.keptHosts.TrimEnd('\n').Split('\n').Concat(new[] { "127.0.0.20\ttwenty" }), File.ReadAllLines(app.hostsPath));
            app.waitFor(from, "script: window.setServices(");

            log = app.postMessage("disconnectService {\"ipv4\":[\"127.0.0.2\"]}", "script: window.onDisconnectService");
            Assert.Contains("script: window.onDisconnectServiceFailed()", log);

            // A connected NAS whose Samba is down has no share list to read.
            app.resetHosts(nasALine + "\n");
            SyberioServerCommunication.Instance.serverFound = true;
            AppData.serverIpAddressOverride = "127.0.0.2";
            // Kills smbd and samba-dcerpcd by their pid files and polls kill -0 until each process
            // has exited, so the disconnect runs against a Samba that no longer answers.
            sh("for f in smbd samba-dcerpcd; do p=$(cat /tmp/jellyfish-nas/run/$f.pid); kill $p; while kill -0 $p 2>/dev/null; do sleep 0.1; done; done");
            try
            {
                log = app.postMessage("disconnectService {\"ipv4\":[\"127.0.0.2\"]}", "script: window.onDisconnectService");
                Assert.Contains("script: window.onDisconnectServiceComplete()", log);
            }
            finally
            {
                // Runs in finally so Samba is back even when the assertion fails; the start script
                // is found four directories above the test assembly.
                sh(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ConnectionTests).Assembly.Location), "../../../../stubs/nas/start")));
            }
        }

        private static void sh(string command)
        {
            // Blocks until the shell exits.
            Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false }).WaitForExit();
        }

        [Fact]
        public void ManualDirectSetupUsesThePortNumberAndReportsAServerNotFound()
        {
            app.resetHosts("");
            // As right after a start: no server address is known.
            SyberioServerCommunication.Instance.serverIpAddress = "0.0.0.0";
            const string settings = "{\"networkInterfaceType\":\"direct\",\"directPortNumber\":PORT,\"selectedInterface\":{\"serviceName\":\"lo\"}}";

            string log = app.postMessage("runManualSetup " + settings.Replace("PORT", "5"), "script: window.setServices(");
            Assert.Equal("172.27.5.25", SyberioServerCommunication.Instance.clientIpAddress);
            Assert.Equal("172.27.5.250\tjellyfish\tsharestation\tsmbshare", File.ReadAllLines(app.hostsPath).Last());
            Assert.Contains("script: window.showAlertCode(\"NOTE_MANUAL_SETUP_COMPLETE\")", log);
            Assert.Contains("script: window.onManualSetupComplete('True')", log);
            Assert.Contains("script: window.setShares(", log);

            Thread.Sleep(1100);
            log = app.postMessage("runManualSetup " + settings.Replace("PORT", "9"), "script: window.onServerNotFound(");
            Assert.Contains("script: window.onServerNotFound(\"manual\")", log);
            Assert.DoesNotContain("onManualSetupComplete", log);
        }
    }
}
