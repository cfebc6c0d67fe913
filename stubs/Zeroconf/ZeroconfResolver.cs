// Stand-in for the Zeroconf NuGet package, which is not served here. Real mDNS on loopback: one PTR
// query for the protocol is sent to 224.0.0.251:5353 from an ephemeral port, and the answers are
// read for two seconds. Each A address of a host that offers the protocol makes one host, whose
// Services are keyed by the protocol and whose Properties hold the TXT key=value pairs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Zeroconf
{
    /// <summary>
    /// Has only IPAddress and Services; the package's IZeroconfHost also carries DisplayName, Id
    /// and IPAddresses.
    /// </summary>
    public interface IZeroconfHost
    {
        string IPAddress { get; }

        IReadOnlyDictionary<string, IService> Services { get; }
    }

    public interface IService
    {
        IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
    }

    public static class ZeroconfResolver
    {
        private static readonly IPEndPoint mdnsGroup = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        private sealed class Service : IService
        {
            public IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; set; }
        }

        private sealed class Host : IZeroconfHost
        {
            public string IPAddress { get; set; }

            public IReadOnlyDictionary<string, IService> Services { get; set; }
        }

        /// <summary>
        /// Takes only the protocol and sends on loopback alone; the Zeroconf package's ResolveAsync
        /// also takes optional scan time, retries, callback, cancellation and interfaces, and sends
        /// on the machine's usable network interfaces.
        /// </summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol)
        {
            List<IZeroconfHost> hosts = new List<IZeroconfHost>();
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
                DnsMessage query = new DnsMessage { Id = (ushort)new Random().Next(1, ushort.MaxValue) };
                query.Questions.Add(new DnsQuestion { Name = protocol, Type = DnsMessage.TypePtr });
                byte[] bytes = query.ToBytes();
                await client.SendAsync(bytes, bytes.Length, mdnsGroup);

                DateTime end = DateTime.UtcNow.AddSeconds(2);
                for (TimeSpan left = end - DateTime.UtcNow; left > TimeSpan.Zero; left = end - DateTime.UtcNow)
                {
                    Task<UdpReceiveResult> receive = client.ReceiveAsync();
                    if (await Task.WhenAny(receive, Task.Delay(left)) != receive)
                    {
                        break;
                    }
                    try
                    {
                        addHosts(hosts, DnsMessage.Parse(receive.Result.Buffer), protocol);
                    }
                    catch (Exception)
                    {
                        // Not a DNS answer that can be read: left out.
                    }
                }
            }
            return hosts;
        }

        private static void addHosts(List<IZeroconfHost> hosts, DnsMessage answer, string protocol)
        {
            if (!answer.IsResponse)
            {
                return;
            }
            foreach (DnsRecord ptr in answer.Records.Where(r => r.Type == DnsMessage.TypePtr && DnsMessage.SameName(r.Name, protocol)))
            {
                DnsRecord srv = answer.Records.FirstOrDefault(r => r.Type == DnsMessage.TypeSrv && DnsMessage.SameName(r.Name, ptr.Target));
                if (srv == null)
                {
                    continue;
                }
                Dictionary<string, string> properties = new Dictionary<string, string>();
                foreach (string text in answer.Records.Where(r => r.Type == DnsMessage.TypeTxt && DnsMessage.SameName(r.Name, ptr.Target)).SelectMany(r => r.Texts))
                {
                    int equals = text.IndexOf('=');
                    properties[equals < 0 ? text : text.Substring(0, equals)] = equals < 0 ? "" : text.Substring(equals + 1);
                }
                foreach (DnsRecord a in answer.Records.Where(r => r.Type == DnsMessage.TypeA && DnsMessage.SameName(r.Name, srv.Target)))
                {
                    string address = a.Address.ToString();
                    if (hosts.Any(h => h.IPAddress == address))
                    {
                        continue;
                    }
                    Service service = new Service { Properties = new List<IReadOnlyDictionary<string, string>> { properties } };
                    hosts.Add(new Host { IPAddress = address, Services = new Dictionary<string, IService> { { protocol, service } } });
                }
            }
        }
    }
}
