// Stand-in for the NAS that the app looks for, which can't be had here. It answers mDNS queries for
// _syberio._tcp.local. on loopback, once per address, straight back to the asker (legacy unicast,
// RFC 6762 section 6.7), with PTR, SRV, TXT serial=<serial> and A; and it serves
// GET /api/system/jellyfish/info on port 80 of each of its addresses.
// Usage: Nas.exe <display name> <serial> <address> [<address>...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Zeroconf;

namespace Nas
{
    static class Program
    {
        const string serviceType = "_syberio._tcp.local";

        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Nas.exe <display name> <serial> <address> [<address>...]");
                Environment.Exit(2);
            }
            string displayName = args[0];
            string serial = args[1];
            IPAddress[] addresses = args.Skip(2).Select(IPAddress.Parse).ToArray();
            string info = JsonConvert.SerializeObject(new { serial, displayName, ipv4 = new string[0], interfaces = new object[0], useDhcp = false });
            foreach (IPAddress address in addresses)
            {
                serveInfo(address, info);
            }
            answerMdns(displayName, serial, addresses);
        }

        static void serveInfo(IPAddress address, string info)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + address + ":80/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    bool found = context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath.TrimEnd('/') == "/api/system/jellyfish/info";
                    byte[] body = Encoding.UTF8.GetBytes(found ? info : "Not found");
                    context.Response.StatusCode = found ? 200 : 404;
                    context.Response.ContentType = found ? "application/json" : "text/plain";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        static void answerMdns(string displayName, string serial, IPAddress[] addresses)
        {
            string instance = displayName + "." + serviceType;
            string host = displayName.ToLowerInvariant().Replace(' ', '-') + ".local";
            Dictionary<IPAddress, UdpClient> senders = addresses.ToDictionary(a => a, a => new UdpClient(new IPEndPoint(a, 0)));

            UdpClient listener = new UdpClient();
            listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
            listener.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), IPAddress.Loopback);
            Console.WriteLine(displayName + " (" + serial + ") answering at " + string.Join(", ", addresses.Select(a => a.ToString())));

            while (true)
            {
                IPEndPoint asker = null;
                byte[] data = listener.Receive(ref asker);
                DnsMessage query;
                try
                {
                    query = DnsMessage.Parse(data);
                }
                catch (Exception)
                {
                    continue;
                }
                if (query.IsResponse || !query.Questions.Any(q => DnsMessage.SameName(q.Name, serviceType) && (q.Type == DnsMessage.TypePtr || q.Type == DnsMessage.TypeAny)))
                {
                    continue;
                }
                foreach (IPAddress address in addresses)
                {
                    DnsMessage answer = new DnsMessage { Id = query.Id, IsResponse = true, Questions = query.Questions };
                    answer.Records.Add(new DnsRecord { Name = serviceType, Type = DnsMessage.TypePtr, Ttl = 10, Target = instance });
                    answer.Records.Add(new DnsRecord { Name = instance, Type = DnsMessage.TypeSrv, Ttl = 10, Port = 80, Target = host });
                    answer.Records.Add(new DnsRecord { Name = instance, Type = DnsMessage.TypeTxt, Ttl = 10, Texts = { "serial=" + serial } });
                    answer.Records.Add(new DnsRecord { Name = host, Type = DnsMessage.TypeA, Ttl = 10, Address = address });
                    byte[] bytes = answer.ToBytes();
                    senders[address].Send(bytes, bytes.Length, asker);
                }
            }
        }
    }
}
