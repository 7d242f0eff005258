// ============================================================================
// PacketBuilder.cs —— 构造真实的以太网帧与 IPv4 报文（自检与示例 pcap 用）。
// IPv4 头与 TCP/UDP/ICMP 校验和都按协议计算，tcpdump / Wireshark 读来无告警。
// ============================================================================
using System;
using System.Collections.Generic;
using System.Text;

namespace LanSniffer
{
    public static class PacketBuilder
    {
        private const byte Ttl = 128;

        public static byte[] Ethernet(string dstMac, string srcMac, int etherType, byte[] payload)
        {
            var f = new byte[14 + payload.Length];
            Bin.ParseMac(dstMac).CopyTo(f, 0);
            Bin.ParseMac(srcMac).CopyTo(f, 6);
            Bin.Put16(f, 12, etherType);
            payload.CopyTo(f, 14);
            return f;
        }

        /// <summary>IPv4/TCP 包（无 TCP 选项）；带 ACK 标志时确认号为 1。</summary>
        public static byte[] Tcp(string srcIp, string dstIp, int srcPort, int dstPort, uint seq, byte flags, byte[] payload = null, int window = 64240)
        {
            // A null payload yields a bare 20-byte TCP header.
            payload = payload ?? new byte[0];
            var t = new byte[20 + payload.Length];
            Bin.Put16(t, 0, srcPort);
            Bin.Put16(t, 2, dstPort);
            Bin.Put32(t, 4, seq);
            // The acknowledgment number is set only when the ACK bit (0x10) is in the flags.
            // Otherwise it stays 0.
            Bin.Put32(t, 8, (flags & 0x10) != 0 ? 1u : 0u);
            t[12] = 0x50;                  // 首部 5 个 32 位字
            t[13] = flags;
            Bin.Put16(t, 14, window);
            payload.CopyTo(t, 20);
            return Ipv4(srcIp, dstIp, 6, t);
        }

        /// <summary>完整的以太网 ARP 帧：请求发往广播地址，应答发往目标 MAC。</summary>
        public static byte[] Arp(int operation, string senderMac, string senderIp, string targetMac, string targetIp)
        {
            var a = new byte[28];
            Bin.Put16(a, 0, 1);           // 以太网
            Bin.Put16(a, 2, 0x0800);      // IPv4
            a[4] = 6; a[5] = 4;
            Bin.Put16(a, 6, operation);
            Bin.ParseMac(senderMac).CopyTo(a, 8);
            Ip(senderIp).CopyTo(a, 14);
            Bin.ParseMac(targetMac).CopyTo(a, 18);
            Ip(targetIp).CopyTo(a, 24);
            return Ethernet(operation == 1 ? "FF-FF-FF-FF-FF-FF" : targetMac, senderMac, 0x0806, a);
        }

        public static byte[] DnsQuery(string srcIp, string dstIp, string name, int queryType = 1, int id = 0x1234)
        {
            var m = DnsHeader(id, 0x0100, 0);          // RD
            DnsQuestion(m, name, queryType);
            return Udp(srcIp, dstIp, ClientPort(name), 53, m.ToArray());
        }

        /// <summary>DNS 应答；rcode 为 0 且给了 answerIp 时附一条 A 记录。发往查询用的同一个客户端端口。</summary>
        public static byte[] DnsResponse(string srcIp, string dstIp, string name, int rcode = 0, int queryType = 1, string answerIp = null, int id = 0x1234)
        {
            bool answer = answerIp != null && rcode == 0;
            // Only the low 4 bits of rcode are used. An answer record is added only when rcode is
            // 0 and answerIp is given.
            var m = DnsHeader(id, 0x8180 | (rcode & 0x0F), answer ? 1 : 0);   // QR、RD、RA
            DnsQuestion(m, name, queryType);
            if (answer)
            {
                Add16(m, 0xC00C);              // 指回问题里的名字
                Add16(m, 1); Add16(m, 1);      // A、IN
                // The 32-bit TTL is written as two 16-bit halves, 0 and 300.
                Add16(m, 0); Add16(m, 300);    // TTL 300 s
                Add16(m, 4);
                m.AddRange(Ip(answerIp));
            }
            return Udp(srcIp, dstIp, 53, ClientPort(name), m.ToArray());
        }

        /// <summary>HTTP 请求（TCP 发往 80，PSH|ACK）；basicAuth 时带 Basic 认证头，body 带 Content-Length。</summary>
        public static byte[] Http(string srcIp, string dstIp, int srcPort, string requestLine, string host, bool basicAuth = false, string body = null, uint seq = 1)
        {
            var sb = new StringBuilder();
            sb.Append(requestLine).Append("\r\nHost: ").Append(host).Append("\r\nUser-Agent: Mozilla/5.0\r\n");
            if (basicAuth) sb.Append("Authorization: Basic ").Append(Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:admin123"))).Append("\r\n");
            // Content-Length counts UTF-8 bytes, because the body is sent UTF-8 encoded and may be
            // longer than its character count.
            if (body != null)
            {
                sb.Append("Content-Type: application/x-www-form-urlencoded\r\nContent-Length: ")
                  .Append(Encoding.UTF8.GetByteCount(body)).Append("\r\n");
            }
            // The blank line ends the headers. A null body appends nothing.
            sb.Append("\r\n").Append(body);
            return Tcp(srcIp, dstIp, srcPort, 80, seq, 0x18, Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>TCP 发往 443 的 TLS 1.2 ClientHello 记录，带 server_name 扩展。</summary>
        public static byte[] TlsClientHello(string srcIp, string dstIp, int srcPort, string serverName, uint seq = 1)
        {
            var host = Encoding.ASCII.GetBytes(serverName);
            var ext = new List<byte>();
            // The extension data is the 2-byte list length plus 1 type byte, 2 length bytes and
            // the host. For a 4-byte host that gives 9 for the extension and 7 for the list.
            Add16(ext, 0); Add16(ext, host.Length + 5); Add16(ext, host.Length + 3);   // server_name
            ext.Add(0); Add16(ext, host.Length); ext.AddRange(host);
            Add16(ext, 10); Add16(ext, 8); Add16(ext, 6);                              // supported_groups
            Add16(ext, 0x001D); Add16(ext, 0x0017); Add16(ext, 0x0018);
            Add16(ext, 11); Add16(ext, 2); ext.Add(1); ext.Add(0);                     // ec_point_formats
            Add16(ext, 13); Add16(ext, 8); Add16(ext, 6);                              // signature_algorithms
            Add16(ext, 0x0401); Add16(ext, 0x0804); Add16(ext, 0x0403);

            var hello = new List<byte>();
            Add16(hello, 0x0303);                                                     // TLS 1.2
            // The host length is mixed in so each name gets its own random bytes, while the output
            // stays reproducible.
            for (int i = 0; i < 32; i++) hello.Add((byte)(i * 37 + host.Length));    // 随机数（固定可复现）
            hello.Add(0);                                                            // 无会话 ID
            int[] suites = { 0xC02F, 0xC030, 0xC02B, 0xC02C, 0x009C, 0x009D, 0x002F, 0x0035 };
            Add16(hello, suites.Length * 2);
            foreach (var s in suites) Add16(hello, s);
            hello.Add(1); hello.Add(0);                                              // 压缩：null
            Add16(hello, ext.Count);
            hello.AddRange(ext);

            var record = new List<byte> { 0x16, 0x03, 0x01 };                          // 握手记录，TLS 1.0 记录版本
            // The record length adds the 4-byte handshake header (type plus 24-bit length) to the
            // body.
            Add16(record, hello.Count + 4);
            record.Add(1);                                                           // ClientHello
            // The handshake length is 24 bits: one high byte, then the low 16 bits.
            record.Add((byte)(hello.Count >> 16)); Add16(record, hello.Count & 0xFFFF);
            record.AddRange(hello);
            return Tcp(srcIp, dstIp, srcPort, 443, seq, 0x18, record.ToArray());
        }

        /// <summary>ICMP Echo 请求（类型 8）或应答（类型 0），载荷同 Windows ping 的 32 字节。</summary>
        public static byte[] IcmpEcho(string srcIp, string dstIp, bool reply = false)
        {
            var data = Encoding.ASCII.GetBytes("abcdefghijklmnopqrstuvwabcdefghi");
            var icmp = new byte[8 + data.Length];
            icmp[0] = (byte)(reply ? 0 : 8);
            Bin.Put16(icmp, 4, 1);        // 标识
            Bin.Put16(icmp, 6, 1);        // 序号
            data.CopyTo(icmp, 8);
            return Ipv4(srcIp, dstIp, 1, icmp);
        }

        private static byte[] Udp(string srcIp, string dstIp, int srcPort, int dstPort, byte[] payload)
        {
            var u = new byte[8 + payload.Length];
            Bin.Put16(u, 0, srcPort);
            Bin.Put16(u, 2, dstPort);
            // The UDP length field includes the 8-byte header.
            Bin.Put16(u, 4, u.Length);
            payload.CopyTo(u, 8);
            return Ipv4(srcIp, dstIp, 17, u);
        }

        /// <summary>套上 IPv4 头（DF，TTL 128），并填好 IP 头与传输层的校验和。</summary>
        private static byte[] Ipv4(string srcIp, string dstIp, byte protocol, byte[] segment)
        {
            var p = new byte[20 + segment.Length];
            p[0] = 0x45;
            Bin.Put16(p, 2, p.Length);
            Bin.Put16(p, 6, 0x4000);
            p[8] = Ttl;
            p[9] = protocol;
            Ip(srcIp).CopyTo(p, 12);
            Ip(dstIp).CopyTo(p, 16);
            // The header checksum is computed while its own field is still zero and before the
            // segment is copied, so it covers only the 20 header bytes.
            Bin.Put16(p, 10, Checksum(p, 0, 20, 0));
            segment.CopyTo(p, 20);
            if (protocol == 1)
            {
                // ICMP has no pseudo-header. Its checksum sits at offset 2 of the ICMP message and
                // covers the whole message, so the segment must be copied in first.
                Bin.Put16(p, 22, Checksum(p, 20, segment.Length, 0));
            }
            else
            {
                // TCP/UDP 校验和覆盖伪首部：源、目的地址，协议号，传输层长度
                uint pseudo = Sum(p, 12, 8) + protocol + (uint)segment.Length;
                // This relies on the checksum field inside the segment still being zero, since the
                // callers never fill it. TCP keeps the field at offset 16 and UDP at offset 6.
                int sum = Checksum(p, 20, segment.Length, pseudo);
                // UDP 里 0 表示“未计算”，算出 0 时写 0xFFFF
                Bin.Put16(p, 20 + (protocol == 6 ? 16 : 6), protocol == 17 && sum == 0 ? 0xFFFF : sum);
            }
            return p;
        }

        private static uint Sum(byte[] b, int start, int length)
        {
            uint sum = 0;
            for (int i = 0; i + 1 < length; i += 2) sum += (uint)((b[start + i] << 8) | b[start + i + 1]);
            // An odd trailing byte counts as the high byte of a word padded with zero.
            if ((length & 1) != 0) sum += (uint)(b[start + length - 1] << 8);
            return sum;
        }

        private static int Checksum(byte[] b, int start, int length, uint initial)
        {
            uint sum = initial + Sum(b, start, length);
            while (sum > 0xFFFF) sum = (sum & 0xFFFF) + (sum >> 16);
            // Folds carries back into 16 bits, then takes the one's complement. For example, a sum
            // of 0x12345 folds to 0x2346, which gives a checksum of 0xDCB9.
            return (int)(~sum & 0xFFFF);
        }

        private static List<byte> DnsHeader(int id, int flags, int answers)
        {
            var m = new List<byte>();
            Add16(m, id); Add16(m, flags);
            Add16(m, 1); Add16(m, answers); Add16(m, 0); Add16(m, 0);
            return m;
        }

        private static void DnsQuestion(List<byte> m, string name, int queryType)
        {
            // A trailing dot is trimmed so the name does not end in an empty label before the
            // terminating zero.
            foreach (var label in name.TrimEnd('.').Split('.'))
            {
                var bytes = Encoding.ASCII.GetBytes(label);
                m.Add((byte)bytes.Length);
                m.AddRange(bytes);
            }
            m.Add(0);
            Add16(m, queryType);
            Add16(m, 1);                   // IN
        }

        // 由域名算出固定的临时端口（49152–65535），查询与应答用同一个，便于配成一个会话
        private static int ClientPort(string name)
        {
            uint h = 2166136261;
            foreach (var c in name) h = (h ^ c) * 16777619;
            // The modulo keeps the port within 49152–65535. A remainder of 0 gives 49152, and
            // 16383 gives 65535. The same name always gives the same port.
            return 49152 + (int)(h % 16384);
        }

        private static byte[] Ip(string ip)
        {
            var b = Bin.TryParseIp(ip);
            // An address that Bin.TryParseIp cannot read throws FormatException rather than
            // building a malformed packet.
            if (b == null) throw new FormatException("IPv4 地址格式错误：" + ip);
            return b;
        }

        private static void Add16(List<byte> list, int value)
        {
            list.Add((byte)(value >> 8));
            list.Add((byte)value);
        }
    }
}
