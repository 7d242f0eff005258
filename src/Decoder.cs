// ============================================================================
// Decoder.cs —— 报文解码：以太网帧 / IPv4 包 → PacketRecord。
// 只认 IPv4 与 ARP；应用层识别 DNS/mDNS、DHCP、HTTP 请求、FTP 口令、
// TLS ClientHello 的 SNI。截断、非 IPv4 或乱码一律返回 null，绝不抛异常。
// ============================================================================
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace LanSniffer
{
    public static class Decoder
    {
        private const string BroadcastMac = "FF-FF-FF-FF-FF-FF";

        // 表单里名字含 passw / pwd 或恰为 pass 的字段
        private static readonly Regex PasswordField = new Regex(@"(?:^|&)(?:[^=&]*(?:passw|pwd)[^=&]*|pass)=",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly string[] HttpMethods = { "GET ", "POST ", "PUT ", "HEAD ", "DELETE ", "OPTIONS ", "PATCH ", "CONNECT " };

        public static PacketRecord FromEthernet(byte[] frame, DateTime time)
        {
            try
            {
                if (frame == null || frame.Length < 14) return null;
                var dstMac = Bin.Mac(frame, 0);
                var srcMac = Bin.Mac(frame, 6);
                int type = Bin.U16(frame, 12), start = 14;
                // 802.1Q VLAN 标签：跳过 4 字节取内层类型
                if (type == 0x8100 && frame.Length >= 18) { type = Bin.U16(frame, 16); start = 18; }
                PacketRecord p;
                if (type == 0x0800)
                {
                    p = Ip(frame, start, frame.Length - start, time, srcMac, dstMac);
                    // IP 头里的总长度是真实长度；抓包被截短时以它为准
                    if (p != null) p.Length = Math.Max(frame.Length, start + p.Length);
                }
                else if (type == 0x0806) p = Arp(frame, start, time);
                else return null;
                if (p == null) return null;
                if (dstMac == BroadcastMac) p.Broadcast = true;
                p.Raw = frame;
                return p;
            }
            catch { return null; }
        }

        public static PacketRecord FromIp(byte[] data, DateTime time)
        {
            var p = data == null ? null : FromIp(data, 0, data.Length, time, "", "");
            if (p != null) p.Raw = data;
            return p;
        }

        /// <summary>只读 buffer 中 [offset, offset + length) 这一段（实时抓包的接收缓冲区后面是旧数据）。</summary>
        public static PacketRecord FromIp(byte[] buffer, int offset, int length, DateTime time, string srcMac, string dstMac)
        {
            try { return Ip(buffer, offset, length, time, srcMac ?? "", dstMac ?? ""); }
            catch { return null; }
        }

        /// <summary>内网地址：RFC1918、回环、链路本地。</summary>
        public static bool IsPrivate(string ip)
        {
            var b = Bin.TryParseIp(ip);
            if (b == null) return false;
            return b[0] == 10 || b[0] == 127 ||
                   (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                   (b[0] == 192 && b[1] == 168) ||
                   (b[0] == 169 && b[1] == 254);
        }

        /// <summary>受限广播、按 /24 算的子网广播（x.x.x.255）与组播 224.0.0.0/4。</summary>
        public static bool IsBroadcastOrMulticast(string ip)
        {
            var b = Bin.TryParseIp(ip);
            return b != null && (b[3] == 255 || (b[0] >= 224 && b[0] <= 239));
        }

        private static PacketRecord Arp(byte[] f, int a, DateTime time)
        {
            // 只认以太网 + IPv4 的 ARP（硬件类型 1，协议 0x0800，地址长度 6/4）
            if (f.Length < a + 28 || Bin.U16(f, a) != 1 || Bin.U16(f, a + 2) != 0x0800 || f[a + 4] != 6 || f[a + 5] != 4)
                return null;
            int op = Bin.U16(f, a + 6);
            var p = new PacketRecord
            {
                Time = time, Proto = Proto.Arp, Transport = "ARP", Length = f.Length,
                SrcMac = Bin.Mac(f, a + 8), SrcIp = Bin.Ip(f, a + 14),
                DstMac = Bin.Mac(f, a + 18), DstIp = Bin.Ip(f, a + 24)
            };
            p.Info = op == 1 ? "ARP 请求：谁是 " + p.DstIp + "？"
                   : op == 2 ? "ARP 应答：" + p.SrcIp + " 在 " + p.SrcMac
                   : "ARP 操作 " + op;
            return p;
        }

        private static PacketRecord Ip(byte[] buf, int offset, int length, DateTime time, string srcMac, string dstMac)
        {
            if (buf == null || offset < 0 || length < 20 || offset + length > buf.Length || buf[offset] >> 4 != 4) return null;
            int ihl = (buf[offset] & 0x0F) * 4;
            int total = Bin.U16(buf, offset + 2);
            // 大包分段卸载（TSO/LSO）时本机发出的包总长度字段为 0
            if (total == 0) total = length;
            if (ihl < 20 || total < ihl || length < ihl) return null;
            // 拷出本包（去掉以太网填充），之后越界读取都会抛异常并返回 null
            var d = new byte[Math.Min(total, length)];
            Buffer.BlockCopy(buf, offset, d, 0, d.Length);

            int protocol = d[9];
            var p = new PacketRecord
            {
                Time = time, SrcMac = srcMac, DstMac = dstMac, Length = total, Ttl = d[8],
                SrcIp = Bin.Ip(d, 12), DstIp = Bin.Ip(d, 16)
            };
            p.Broadcast = IsBroadcastOrMulticast(p.DstIp) || dstMac == BroadcastMac;
            int t = ihl;
            int fragment = Bin.U16(d, 6) & 0x1FFF;
            switch (protocol)
            {
                case 1: p.Proto = Proto.Icmp; p.Transport = "ICMP"; break;
                case 2: p.Proto = Proto.Igmp; p.Transport = "IGMP"; break;
                case 6: p.Proto = Proto.Tcp; p.Transport = "TCP"; break;
                case 17: p.Proto = Proto.Udp; p.Transport = "UDP"; break;
                default: p.Proto = Proto.Other; p.Transport = "IP"; p.Info = "IP 协议 " + protocol; return p;
            }
            if (fragment != 0)
            {
                // 后续分片不带传输层头
                p.Info = "IP 分片 偏移=" + fragment * 8;
                return p;
            }

            if (protocol == 1)
            {
                p.IcmpType = d[t];
                int code = d[t + 1];
                switch (p.IcmpType)
                {
                    case 0: p.Info = "Echo 应答"; break;
                    case 8: p.Info = "Echo 请求"; break;
                    case 3: p.Info = "目的不可达 code=" + code; break;
                    case 5: p.Info = "重定向"; break;
                    case 11: p.Info = "TTL 超时"; break;
                    default: p.Info = "ICMP type " + p.IcmpType; break;
                }
                return p;
            }
            if (protocol == 2)
            {
                p.Info = "IGMP type " + d[t];
                return p;
            }
            if (protocol == 6)
            {
                p.SrcPort = Bin.U16(d, t);
                p.DstPort = Bin.U16(d, t + 2);
                p.Seq = Bin.U32(d, t + 4);
                p.AckNo = Bin.U32(d, t + 8);
                int dataOffset = (d[t + 12] >> 4) * 4;
                if (dataOffset < 20 || t + dataOffset > d.Length) return null;
                p.Flags = TcpFlags(d[t + 13]);
                p.PayloadLength = total - ihl - dataOffset;
                if (p.PayloadLength < 0) return null;
                p.Info = p.SrcPort + " → " + p.DstPort + " [" + p.Flags + "] Seq=" + p.Seq + " Win=" + Bin.U16(d, t + 14);
                var app = TcpApp(p, Slice(d, t + dataOffset));
                if (app.Length > 0) p.Info += "  " + app;
                return p;
            }
            if (d.Length < t + 8) return null;
            p.SrcPort = Bin.U16(d, t);
            p.DstPort = Bin.U16(d, t + 2);
            var payload = Slice(d, t + 8);
            p.Info = p.SrcPort + " → " + p.DstPort + "  Len=" + payload.Length;
            try
            {
                if (p.SrcPort == 53 || p.DstPort == 53 || p.SrcPort == 5353 || p.DstPort == 5353) Dns(p, payload);
                else if ((p.SrcPort == 67 || p.SrcPort == 68) && (p.DstPort == 67 || p.DstPort == 68)) Dhcp(p, payload);
            }
            catch { /* 应用层不像 DNS/DHCP：保留 UDP 记录 */ }
            return p;
        }

        private static byte[] Slice(byte[] d, int start)
        {
            var s = new byte[Math.Max(0, d.Length - start)];
            Buffer.BlockCopy(d, start, s, 0, s.Length);
            return s;
        }

        // 与 DemoFeed 的写法一致：SYN、SYN|ACK、PSH|ACK、FIN|ACK、RST|ACK
        private static string TcpFlags(int f)
        {
            var sb = new StringBuilder();
            if ((f & 0x01) != 0) sb.Append("FIN|");
            if ((f & 0x02) != 0) sb.Append("SYN|");
            if ((f & 0x04) != 0) sb.Append("RST|");
            if ((f & 0x08) != 0) sb.Append("PSH|");
            if ((f & 0x10) != 0) sb.Append("ACK|");
            if ((f & 0x20) != 0) sb.Append("URG|");
            return sb.Length > 0 ? sb.ToString(0, sb.Length - 1) : "";
        }

        /// <summary>TCP 载荷：TLS ClientHello、HTTP 请求、FTP PASS。返回追加到 Info 的文字。</summary>
        private static string TcpApp(PacketRecord p, byte[] m)
        {
            if (m.Length == 0) return "";
            try
            {
                if (m[0] == 0x16 && m.Length > 5 && m[1] == 3 && m[5] == 1)
                {
                    p.Sni = Sni(m);
                    return p.Sni.Length > 0 ? "TLS ClientHello SNI=" + p.Sni : "TLS ClientHello";
                }
                var text = Encoding.ASCII.GetString(m, 0, Math.Min(m.Length, 8192));
                if (text.StartsWith("PASS ", StringComparison.OrdinalIgnoreCase))
                {
                    p.FtpPassword = true;
                    return "FTP " + FirstLine(text) + "  ⚠ 明文密码";
                }
                foreach (var method in HttpMethods)
                {
                    if (text.StartsWith(method, StringComparison.Ordinal)) return Http(p, text);
                }
            }
            catch { /* 载荷不完整：只保留 TCP 信息 */ }
            return "";
        }

        private static string FirstLine(string text)
        {
            int end = text.IndexOf("\r\n", StringComparison.Ordinal);
            return end < 0 ? text : text.Substring(0, end);
        }

        private static string Http(PacketRecord p, string text)
        {
            var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var request = lines[0].Split(' ');
            if (request.Length < 3 || !request[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) return "";
            for (int i = 1; i < lines.Length && lines[i].Length > 0; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0) continue;
                var name = lines[i].Substring(0, colon).Trim();
                var value = lines[i].Substring(colon + 1).Trim();
                if (name.Equals("Host", StringComparison.OrdinalIgnoreCase)) p.HttpHost = value;
                else if (name.Equals("Authorization", StringComparison.OrdinalIgnoreCase) &&
                         value.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) p.HttpBasic = true;
            }
            int bodyAt = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (request[0] == "POST" && bodyAt >= 0) p.HttpPassword = PasswordField.IsMatch(text.Substring(bodyAt + 4));
            var info = "HTTP " + request[0] + " " + request[1] + (p.HttpHost.Length > 0 ? " Host=" + p.HttpHost : "");
            if (p.HttpBasic) info += "  明文 Basic 认证 ⚠";
            if (p.HttpPassword) info += "  明文表单口令 ⚠";
            return info;
        }

        private static string Sni(byte[] m)
        {
            // 记录头 5 字节 + 握手头 4 字节，然后是版本 2、随机数 32、会话 ID、密码套件、压缩方法、扩展
            int pos = 9 + 2 + 32;
            pos += 1 + m[pos];
            pos += 2 + Bin.U16(m, pos);
            pos += 1 + m[pos];
            if (pos + 2 > m.Length) return "";
            int end = pos + 2 + Bin.U16(m, pos);
            pos += 2;
            while (pos + 4 <= end)
            {
                int type = Bin.U16(m, pos), len = Bin.U16(m, pos + 2);
                // server_name：列表长度 2、名字类型 1（0 = 主机名）、名字长度 2、名字
                if (type == 0 && m[pos + 6] == 0) return Encoding.ASCII.GetString(m, pos + 9, Bin.U16(m, pos + 7));
                pos += 4 + len;
            }
            return "";
        }

        private static void Dns(PacketRecord p, byte[] m)
        {
            if (m.Length < 12) return;
            bool mdns = p.SrcPort == 5353 || p.DstPort == 5353;
            int flags = Bin.U16(m, 2);
            p.DnsPort = true;
            p.DnsIsResponse = (flags & 0x8000) != 0;
            p.DnsRcode = flags & 0x0F;
            int questions = Bin.U16(m, 4);
            int records = Bin.U16(m, 6) + Bin.U16(m, 8) + Bin.U16(m, 10);
            int answers = Bin.U16(m, 6);
            int pos = 12;
            for (int i = 0; i < questions; i++)
            {
                var name = DnsName(m, ref pos);
                if (i == 0) { p.DnsName = name; p.DnsQueryType = Bin.U16(m, pos); }
                pos += 4;
            }
            string address = "";
            try
            {
                for (int i = 0; i < records && i < 64; i++)
                {
                    var name = DnsName(m, ref pos);
                    int type = Bin.U16(m, pos), len = Bin.U16(m, pos + 8);
                    if (p.DnsName.Length == 0) p.DnsName = name;
                    if (type == 1 && len == 4 && i < answers && address.Length == 0) address = Bin.Ip(m, pos + 10);
                    // mDNS 应答里 .local 的地址记录就是应答者自己的主机名
                    if (mdns && p.DnsIsResponse && (type == 1 || type == 28) && p.HostName.Length == 0 &&
                        name.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                        p.HostName = name.Substring(0, name.Length - 6);
                    pos += 10 + len;
                }
            }
            catch { /* 资源记录不完整：保留已解析的部分 */ }
            if (mdns)
            {
                p.Info = (p.DnsIsResponse ? "mDNS  " : "mDNS 查询 ") + p.DnsName;
                return;
            }
            var qtype = QueryTypeName(p.DnsQueryType);
            p.Info = p.DnsIsResponse
                ? "DNS 响应 " + (p.DnsRcode != 0 ? RcodeName(p.DnsRcode) + " " : "") + p.DnsName + " " + qtype + (address.Length > 0 ? " → " + address : "")
                : "DNS 查询 " + p.DnsName + " " + qtype;
        }

        /// <summary>读一个域名（支持压缩指针），pos 移到名字之后。</summary>
        private static string DnsName(byte[] m, ref int pos)
        {
            var sb = new StringBuilder();
            int at = pos, jumps = 0;
            bool jumped = false;
            while (true)
            {
                int len = m[at];
                if (len == 0) { at++; break; }
                if ((len & 0xC0) == 0xC0)
                {
                    if (!jumped) pos = at + 2;
                    jumped = true;
                    if (++jumps > 16) throw new FormatException("DNS 压缩指针成环");
                    at = ((len & 0x3F) << 8) | m[at + 1];
                    continue;
                }
                if (len > 63) throw new FormatException("DNS 标签长度无效");
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.UTF8.GetString(m, at + 1, len));
                at += len + 1;
            }
            if (!jumped) pos = at;
            return sb.ToString();
        }

        private static string QueryTypeName(int type)
        {
            switch (type)
            {
                case 1: return "A";
                case 2: return "NS";
                case 5: return "CNAME";
                case 6: return "SOA";
                case 12: return "PTR";
                case 15: return "MX";
                case 16: return "TXT";
                case 28: return "AAAA";
                case 33: return "SRV";
                case 65: return "HTTPS";
                case 255: return "ANY";
                default: return "TYPE" + type;
            }
        }

        private static string RcodeName(int rcode)
        {
            switch (rcode)
            {
                case 1: return "FORMERR";
                case 2: return "SERVFAIL";
                case 3: return "NXDOMAIN";
                case 4: return "NOTIMP";
                case 5: return "REFUSED";
                default: return "RCODE" + rcode;
            }
        }

        private static void Dhcp(PacketRecord p, byte[] m)
        {
            // BOOTP 固定部分 236 字节，之后是魔数 63 82 53 63 和选项
            if (m.Length < 240 || Bin.U32(m, 236) != 0x63825363) return;
            bool fromServer = m[0] == 2 && p.SrcPort == 67;
            string server = "";
            for (int pos = 240; pos < m.Length && m[pos] != 255; )
            {
                int code = m[pos];
                if (code == 0) { pos++; continue; }
                int len = m[pos + 1];
                if (code == 53 && len >= 1) p.DhcpMessageType = m[pos + 2];
                else if (code == 54 && len == 4) server = Bin.Ip(m, pos + 2);
                else if (code == 12) p.DhcpHostName = Encoding.ASCII.GetString(m, pos + 2, len).TrimEnd('\0');
                pos += 2 + len;
            }
            p.DhcpServer = server.Length > 0 ? server : fromServer ? p.SrcIp : "";
            // 只有客户端报文里的 12 选项是发送者自己的名字（服务器的 ACK 里是对方的）
            if (m[0] == 1) p.HostName = p.DhcpHostName;
            string[] names = { "", "发现 (DISCOVER)", "提供 (OFFER)", "请求 (REQUEST)", "拒绝 (DECLINE)", "确认 (ACK)", "否认 (NAK)", "释放 (RELEASE)", "通知 (INFORM)" };
            var kind = p.DhcpMessageType > 0 && p.DhcpMessageType < names.Length ? names[p.DhcpMessageType] : "类型 " + p.DhcpMessageType;
            p.Info = p.SrcPort + " → " + p.DstPort + "  DHCP " + kind + (p.DhcpHostName.Length > 0 ? " 主机名=" + p.DhcpHostName : "");
        }
    }
}
