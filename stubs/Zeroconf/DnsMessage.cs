// Part of the Zeroconf stand-in and of the NAS stand-in (both compile this file): a DNS message as
// mDNS uses it, with the question and the PTR, SRV, TXT and A records, written and read with name
// compression (RFC 1035 section 4).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Zeroconf
{
    internal sealed class DnsQuestion
    {
        public string Name;
        public ushort Type;
    }

    internal sealed class DnsRecord
    {
        public string Name;
        public ushort Type;
        public uint Ttl;
        // PTR: the instance; SRV: the host.
        public string Target;
        public ushort Port;
        public List<string> Texts = new List<string>();
        public IPAddress Address;
    }

    internal sealed class DnsMessage
    {
        public const ushort TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33, TypeAny = 255;

        public ushort Id;
        public bool IsResponse;
        public List<DnsQuestion> Questions = new List<DnsQuestion>();
        // Answers when written; every answer, authority and additional record when read.
        public List<DnsRecord> Records = new List<DnsRecord>();

        // Names are kept without their trailing dot and compared without regard to case.
        public static bool SameName(string a, string b)
        {
            return string.Equals(a.TrimEnd('.'), b.TrimEnd('.'), StringComparison.OrdinalIgnoreCase);
        }

        public byte[] ToBytes()
        {
            List<byte> bytes = new List<byte>();
            Dictionary<string, int> written = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Action<int> u16 = v => { bytes.Add((byte)(v >> 8)); bytes.Add((byte)v); };
            Action<string> name = n =>
            {
                string rest = n.TrimEnd('.');
                while (rest.Length > 0)
                {
                    if (written.TryGetValue(rest, out int offset))
                    {
                        u16(0xC000 | offset);
                        return;
                    }
                    if (bytes.Count < 0x3FFF)
                    {
                        written[rest] = bytes.Count;
                    }
                    int dot = rest.IndexOf('.');
                    byte[] label = Encoding.UTF8.GetBytes(dot < 0 ? rest : rest.Substring(0, dot));
                    bytes.Add((byte)label.Length);
                    bytes.AddRange(label);
                    rest = dot < 0 ? "" : rest.Substring(dot + 1);
                }
                bytes.Add(0);
            };

            u16(Id);
            u16(IsResponse ? 0x8400 : 0);
            u16(Questions.Count);
            u16(Records.Count);
            u16(0);
            u16(0);
            foreach (DnsQuestion q in Questions)
            {
                name(q.Name);
                u16(q.Type);
                u16(1);
            }
            foreach (DnsRecord r in Records)
            {
                name(r.Name);
                u16(r.Type);
                u16(1);
                u16((int)(r.Ttl >> 16));
                u16((int)r.Ttl);
                int lengthAt = bytes.Count;
                u16(0);
                switch (r.Type)
                {
                    case TypeA:
                        bytes.AddRange(r.Address.GetAddressBytes());
                        break;
                    case TypePtr:
                        name(r.Target);
                        break;
                    case TypeSrv:
                        u16(0);
                        u16(0);
                        u16(r.Port);
                        name(r.Target);
                        break;
                    case TypeTxt:
                        foreach (string text in r.Texts)
                        {
                            byte[] t = Encoding.UTF8.GetBytes(text);
                            bytes.Add((byte)t.Length);
                            bytes.AddRange(t);
                        }
                        break;
                }
                int length = bytes.Count - lengthAt - 2;
                bytes[lengthAt] = (byte)(length >> 8);
                bytes[lengthAt + 1] = (byte)length;
            }
            return bytes.ToArray();
        }

        // Throws on a message that is cut short or malformed.
        public static DnsMessage Parse(byte[] data)
        {
            int pos = 0;
            Func<int> u16 = () => { int v = (data[pos] << 8) | data[pos + 1]; pos += 2; return v; };
            Func<string> name = () =>
            {
                List<string> labels = new List<string>();
                int at = pos, jumps = 0;
                bool jumped = false;
                while (data[at] != 0)
                {
                    if ((data[at] & 0xC0) == 0xC0)
                    {
                        if (++jumps > 64) throw new FormatException("Name compression loop");
                        if (!jumped) pos = at + 2;
                        jumped = true;
                        at = ((data[at] & 0x3F) << 8) | data[at + 1];
                        continue;
                    }
                    int length = data[at];
                    if (at + 1 + length > data.Length) throw new FormatException("Label past the end");
                    labels.Add(Encoding.UTF8.GetString(data, at + 1, length));
                    at += 1 + length;
                }
                if (!jumped) pos = at + 1;
                return string.Join(".", labels);
            };

            DnsMessage message = new DnsMessage { Id = (ushort)u16() };
            message.IsResponse = (u16() & 0x8000) != 0;
            int questions = u16();
            int records = u16() + u16() + u16();
            for (int i = 0; i < questions; i++)
            {
                message.Questions.Add(new DnsQuestion { Name = name(), Type = (ushort)u16() });
                u16();
            }
            for (int i = 0; i < records; i++)
            {
                DnsRecord r = new DnsRecord { Name = name(), Type = (ushort)u16() };
                u16();
                r.Ttl = (uint)((u16() << 16) | u16());
                int length = u16();
                int end = pos + length;
                if (end > data.Length) throw new FormatException("Record past the end");
                switch (r.Type)
                {
                    case TypeA:
                        r.Address = new IPAddress(data.Skip(pos).Take(4).ToArray());
                        break;
                    case TypePtr:
                        r.Target = name();
                        break;
                    case TypeSrv:
                        pos += 4;
                        r.Port = (ushort)u16();
                        r.Target = name();
                        break;
                    case TypeTxt:
                        while (pos < end)
                        {
                            int textLength = data[pos];
                            r.Texts.Add(Encoding.UTF8.GetString(data, pos + 1, Math.Min(textLength, end - pos - 1)));
                            pos += 1 + textLength;
                        }
                        break;
                }
                pos = end;
                message.Records.Add(r);
            }
            return message;
        }
    }
}
