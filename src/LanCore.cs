/*
 * Defines the LAN discovery datagrams plus helpers for addresses, broadcast and recent-server
 * lists. A probe is the probe magic, a uint token and an int protocol. A reply is the reply magic
 * followed by a LanInfo's fields. Each encoder and its decoder use BinaryWriter and BinaryReader
 * in the same fixed field order, so a change to one side must be mirrored in the other. Address
 * helpers parse "host[:port]" and "[ipv6]:port", format the reverse, compute an IPv4 directed
 * broadcast, and keep a trimmed, deduplicated recent list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace ValsaVan
{
    // Pure LAN wire format + address/broadcast rules.
    public sealed class LanInfo
    {
        /// <summary>
        /// Fields are written by EncodeInfo and read by TryDecodeInfo in the order that EncodeInfo
        /// lists them.
        /// </summary>
        public int Protocol;
        /// <summary>
        /// Strings start empty and are clipped before writing, so the writer never receives null
        /// from them.
        /// </summary>
        public string Version = "";
        public string Name = "";
        public string Host = "";
        public string Map = "";
        public string Mode = "";
        public string State = "";
        public string Bots = "";
        public int Players;
        public int Max;
        public int CycleMaps;
        public int GamePort;
        public ulong ServerId;
        public bool Password;
        public bool Jip;
        /// <summary>
        /// Written straight after the reply magic, mirroring the token position in a probe.
        /// </summary>
        public uint Token;
    }

    public static class LanCore
    {
        /// <summary>
        /// Used as the fallback port for TryParseAddress when the caller supplies this value.
        /// </summary>
        public const int DefaultPort = 48780;
        /// <summary>
        /// Also the upper limit on a reply's Max field in TryDecodeInfo.
        /// </summary>
        public const int MaxDatagram = 1000;
        /// <summary>
        /// The probe and reply magic are the same length, so both headers consume the same number
        /// of bytes.
        /// </summary>
        private static readonly byte[] ProbeMagic = Encoding.ASCII.GetBytes("VALSAVAN?LAN1");
        private static readonly byte[] ReplyMagic = Encoding.ASCII.GetBytes("VALSAVAN!LAN1");

        /// <summary>
        /// Keeps at most the first n UTF-16 chars; null or empty gives "".
        /// </summary>
        public static string Clip(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length <= n ? s : s.Substring(0, n);
        }

        private static bool Magic(BinaryReader r, byte[] magic)
        {
            // ReadBytes returns fewer bytes at the end of the stream, so short input fails here
            // instead of throwing.
            byte[] got = r.ReadBytes(magic.Length);
            if (got.Length != magic.Length) return false;
            for (int i = 0; i < got.Length; i++) if (got[i] != magic[i]) return false;
            return true;
        }

        /// <summary>
        /// 13 magic bytes plus 4 for the token and 4 for the protocol make a 21-byte probe.
        /// </summary>
        public static byte[] EncodeProbe(uint token, int protocol)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(ProbeMagic);
                w.Write(token);
                w.Write(protocol);
                // Flush before ToArray so that the writer's buffered bytes are in the stream.
                w.Flush();
                return ms.ToArray();
            }
        }

        public static bool TryDecodeProbe(byte[] data, out uint token, out int protocol)
        {
            token = 0; protocol = 0;
            // Only an exact 21-byte datagram is accepted; anything longer or shorter is rejected
            // before parsing.
            if (data == null || data.Length != ProbeMagic.Length + 8) return false;
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                using (BinaryReader r = new BinaryReader(ms))
                {
                    if (!Magic(r, ProbeMagic)) return false;
                    token = r.ReadUInt32();
                    protocol = r.ReadInt32();
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Strings are length-prefixed UTF-8 and clipped by chars, so the byte size varies with the
        /// text.
        /// </summary>
        public static byte[] EncodeInfo(LanInfo i)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(ReplyMagic);
                w.Write(i.Token);
                w.Write(i.Protocol);
                w.Write(Clip(i.Version, 16));
                w.Write(i.ServerId);
                // GamePort is cast to ushort, so values above 65535 wrap; for example, 70000 is
                // sent as 4464.
                w.Write((ushort)i.GamePort);
                w.Write(Clip(i.Name, 64));
                w.Write(Clip(i.Host, 32));
                w.Write(Clip(i.Map, 96));
                w.Write(Clip(i.Mode, 48));
                w.Write(Clip(i.State, 16));
                w.Write(Clip(i.Bots, 16));
                w.Write(i.Players);
                w.Write(i.Max);
                w.Write(i.CycleMaps);
                w.Write(i.Password);
                w.Write(i.Jip);
                w.Flush();
                return ms.ToArray();
            }
        }

        public static bool TryDecodeInfo(byte[] data, out LanInfo i)
        {
            i = null;
            // The 2000-byte ceiling is checked before parsing; the lower bound only covers the
            // magic and the token and protocol ints.
            if (data == null || data.Length < ReplyMagic.Length + 8 || data.Length > 2000) return false;
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                using (BinaryReader r = new BinaryReader(ms, Encoding.UTF8))
                {
                    if (!Magic(r, ReplyMagic)) return false;
                    LanInfo x = new LanInfo();
                    x.Token = r.ReadUInt32();
                    x.Protocol = r.ReadInt32();
                    // Strings are clipped again after reading, so an oversized sender cannot grow
                    // these fields past the encoder's limits.
                    x.Version = Clip(r.ReadString(), 16);
                    x.ServerId = r.ReadUInt64();
                    x.GamePort = r.ReadUInt16();
                    x.Name = Clip(r.ReadString(), 64);
                    x.Host = Clip(r.ReadString(), 32);
                    x.Map = Clip(r.ReadString(), 96);
                    x.Mode = Clip(r.ReadString(), 48);
                    x.State = Clip(r.ReadString(), 16);
                    x.Bots = Clip(r.ReadString(), 16);
                    x.Players = r.ReadInt32();
                    x.Max = r.ReadInt32();
                    x.CycleMaps = r.ReadInt32();
                    x.Password = r.ReadBoolean();
                    x.Jip = r.ReadBoolean();
                    // Protocol is not checked here.
                    if (x.GamePort <= 0 || x.Players < 0 || x.Max < 0 || x.Max > MaxDatagram) return false;
                    // i stays null on every failed path.
                    i = x;
                    return true;
                }
            }
            catch { return false; }
        }

        // host[:port] or [host]:port (IPv6) -> (host, port); a bare IP without port keeps defaultPort.
        public static bool TryParseAddress(string s, int defaultPort, out string host, out int port)
        {
            // port starts at defaultPort, so forms without a port return it unchanged.
            host = null; port = defaultPort;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            IPAddress ip;
            // Bracketed form: the host must be an IP literal, and an empty tail keeps the default
            // port. For example, "[::1]:7777" gives "::1" and 7777, while "[]" fails.
            if (s.StartsWith("["))
            {
                int close = s.IndexOf(']');
                if (close < 2) return false;
                host = s.Substring(1, close - 1);
                string rest = s.Substring(close + 1);
                if (rest.Length > 0 && (!rest.StartsWith(":") || !int.TryParse(rest.Substring(1), out port))) return false;
                return port > 0 && port <= 65535 && IPAddress.TryParse(host, out ip);
            }
            int colons = 0;
            foreach (char c in s) if (c == ':') colons++;
            // Two or more colons without brackets are taken as a bare IPv6 address at the default
            // port. Its port is not range-checked here.
            if (colons > 1)
            {
                if (!IPAddress.TryParse(s, out ip)) return false;
                host = s;
                return true;
            }
            // A single colon splits host from port; "box:abc" fails because the port is not
            // numeric.
            if (colons == 1)
            {
                int idx = s.IndexOf(':');
                host = s.Substring(0, idx);
                if (!int.TryParse(s.Substring(idx + 1), out port)) return false;
            }
            else host = s;
            // An unbracketed host is accepted as text, so "lan-box" passes at the default port.
            if (host.Length == 0 || host.Length > 253 || host.IndexOf(' ') >= 0 || port <= 0 || port > 65535) return false;//253 = max FQDN (RFC 1035).
            // Hostnames pass unresolved.
            return true;
        }

        /// <summary>
        /// Hosts containing a colon are bracketed, so "::1" with 7777 becomes "[::1]:7777", which
        /// TryParseAddress reads back.
        /// </summary>
        public static string FormatAddress(string host, int port)
        {
            return (host.IndexOf(':') >= 0 ? "[" + host + "]" : host) + ":" + port.ToString();
        }

        // Directed broadcast = ip OR ~mask.
        public static byte[] DirectedBroadcast(byte[] ip, byte[] mask)
        {
            if (ip == null || mask == null || ip.Length != 4 || mask.Length != 4) return null;
            byte[] b = new byte[4];
            for (int i = 0; i < 4; i++) b[i] = (byte)(ip[i] | ~mask[i]);
            return b;
        }

        // Puts the address first, drops case-insensitive duplicates and caps the list at max entries.
        public static List<string> RememberAddress(IEnumerable<string> recent, string address, int max)
        {
            // The new address goes first, then recent entries follow in order, trimmed, with
            // blanks and case-insensitive repeats dropped. For example, recent {"a","B"} with
            // address "b" and max 2 gives {"b","a"}.
            List<string> list = new List<string>();
            if (!string.IsNullOrWhiteSpace(address)) list.Add(address.Trim());
            if (recent != null)
                foreach (string r in recent)
                    if (!string.IsNullOrWhiteSpace(r) && !list.Exists(delegate (string x) { return string.Equals(x, r.Trim(), StringComparison.OrdinalIgnoreCase); }))
                        list.Add(r.Trim());
            // Entries past max are cut from the end, so the oldest are lost; max 0 leaves an empty
            // list.
            if (list.Count > max) list.RemoveRange(max, list.Count - max);
            return list;
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops blanks; repeats are kept.
        /// </summary>
        public static List<string> SplitRecent(string csv)
        {
            List<string> list = new List<string>();
            if (!string.IsNullOrEmpty(csv))
                foreach (string p in csv.Split(','))
                    if (p.Trim().Length > 0) list.Add(p.Trim());
            return list;
        }
    }
}
