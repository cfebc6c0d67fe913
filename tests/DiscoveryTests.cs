using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Jellyfish_Connect;
using Newtonsoft.Json.Linq;
using Xunit;
using Zeroconf;

namespace JellyfishConnect.Tests
{
    /// <summary>Against the NAS stand-in that tests/run starts in the lab.</summary>
    [Collection("app")]
    public class DiscoveryTests
    {
        private readonly AppFixture app;

        public DiscoveryTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void NetworkInterfacesListEveryAdapterWithItsIPv4Addresses()
        {
            string log = app.postMessage("getNetworkInterfaces", "script: window.setNetworkInterfaces(");
            JArray adapters = JArray.Parse(AppFixture.lastArgument(log, "setNetworkInterfaces"));
            Assert.Contains("127.0.0.2", adapters.Single(a => (string)a["serviceName"] == "lo")["ipAddress"].Values<string>());
            Assert.Equal(new[] { "192.0.2.1" }, adapters.Single(a => (string)a["serviceName"] == "jf0")["ipAddress"].Values<string>());
            Assert.DoesNotContain("::1", log);
        }

        [Fact]
        public void ServicesMergeTheAnswersOfOneSerial()
        {
            AppData.connectedServerIp = "127.0.0.3";
            string log = app.postMessage("getServices", "script: window.setServices(");
            JArray services = JArray.Parse(AppFixture.lastArgument(log, "setServices"));

            // One entry per serial, although JFA-0001 answers once per address.
            Assert.Equal(new[] { "JFA-0001", "JFB-0002" }, services.Select(s => (string)s["serial"]).OrderBy(s => s));
            JToken nasA = services.Single(s => (string)s["serial"] == "JFA-0001");
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, nasA["ipv4"].Values<string>().OrderBy(a => a));
            Assert.Equal(2, nasA["interfaces"].Count());
            Assert.True((bool)nasA["isConnected"]);
            // The key must be absent: a JSON null would give a JValue, not null.
            Assert.Null(services.Single(s => (string)s["serial"] == "JFB-0002")["isConnected"]);
        }

        [Fact]
        public async Task ServiceWithSerialAnswersOnlyForTheConnectedServer()
        {
            // Though JFA-0001 answers at .2 and .3, the reply is narrowed to the connected address
            // alone.
            AppData.connectedServerIp = "127.0.0.2";
            string log = app.postMessage("getServiceWithSerial \"JFA-0001\"", "script: window.onGetServiceWithSerial(");
            JObject service = JObject.Parse(AppFixture.lastArgument(log, "onGetServiceWithSerial"));
            Assert.Equal("127.0.0.2", (string)service["selectedIp"][0]);
            Assert.Equal(new[] { "127.0.0.2" }, service["serviceJson"]["ipv4"].Values<string>());

            int from = app.mark();
            // Called directly and awaited, so by the time it returns an unknown serial must have
            // sent no onGetServiceWithSerial.
            await Setup.getServiceWithSerial("NO-SUCH-SERIAL");
            Assert.DoesNotContain("onGetServiceWithSerial", app.log.Substring(from));
        }

        [Fact]
        public async Task AHostWhoseInfoFailsIsLeftOutAndTheOthersListed()
        {
            // Answers mDNS as a third NAS at 127.0.0.9, where no info is served.
            using (UdpClient responder = new UdpClient())
            using (UdpClient sender = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.9"), 0)))
            {
                responder.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                responder.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
                responder.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), IPAddress.Loopback);
                Task answering = Task.Run(() =>
                {
                    IPEndPoint asker = null;
                    // Reads and answers just one query, whichever arrives first.
                    DnsMessage query = DnsMessage.Parse(responder.Receive(ref asker));
                    DnsMessage answer = new DnsMessage { Id = query.Id, IsResponse = true, Questions = query.Questions };
                    answer.Records.Add(new DnsRecord { Name = "_syberio._tcp.local", Type = DnsMessage.TypePtr, Target = "C._syberio._tcp.local" });
                    answer.Records.Add(new DnsRecord { Name = "C._syberio._tcp.local", Type = DnsMessage.TypeSrv, Port = 80, Target = "c.local" });
                    answer.Records.Add(new DnsRecord { Name = "C._syberio._tcp.local", Type = DnsMessage.TypeTxt, Texts = { "serial=JFC-0003" } });
                    answer.Records.Add(new DnsRecord { Name = "c.local", Type = DnsMessage.TypeA, Address = IPAddress.Parse("127.0.0.9") });
                    byte[] bytes = answer.ToBytes();
                    sender.Send(bytes, bytes.Length, asker);
                });

                int from = app.mark();
                await Setup.getServices();
                // Awaiting here rethrows anything the responder threw, failing the test.
                await answering;
                string log = app.waitFor(from, "script: window.setServices(");
                JArray services = JArray.Parse(AppFixture.lastArgument(log, "setServices"));
                // JFC-0003 is absent because nothing serves info on 127.0.0.9.
                Assert.Equal(new[] { "JFA-0001", "JFB-0002" }, services.Select(s => (string)s["serial"]).OrderBy(s => s));
            }
        }

        [Fact]
        public async Task WithNoNasRunningNothingIsSent()
        {
            // Stopped processes keep their sockets but neither answer mDNS nor serve info.
            string[] pids = Directory.GetFiles("/tmp/jellyfish-nas", "nas-*.pid").Select(f => File.ReadAllText(f).Trim()).ToArray();
            Process.Start("kill", "-STOP " + string.Join(" ", pids)).WaitForExit();
            try
            {
                int from = app.mark();
                await Setup.getServices();
                // Gives any late setServices 300 ms to show up in the log.
                await Task.Delay(300);
                Assert.DoesNotContain("setServices", app.log.Substring(from));
            }
            finally
            {
                Process.Start("kill", "-CONT " + string.Join(" ", pids)).WaitForExit();
            }
        }
    }
}
