using System;
using System.Net;
using Xunit;

namespace LanSniffer.Tests
{
    /// <summary>解码规则中 SelfTest 没有覆盖的部分：DHCP/mDNS 的服务器与主机名、偏移重载、TCP 标志、外来输入、地址分类。</summary>
    public class DecoderTests
    {
        /// <summary>
        /// Fixed capture time for every decode; no test checks it against decoded fields.
        /// </summary>
        private static readonly DateTime T = new DateTime(2026, 1, 1, 12, 0, 0);

        [Fact]
        public void DhcpServerAndHostName()
        {
            // 服务器报文（op 2，源端口 67）没有 54 选项：服务器就是发送方
            var offer = Decode(Udp("192.168.1.99", "255.255.255.255", 67, 68, Dhcp(2, null, 53, 1, 2)));
            Assert.Equal(2, offer.DhcpMessageType);
            Assert.Equal("192.168.1.99", offer.DhcpServer);
            Assert.True(offer.Broadcast);

            // 54 选项优先于发送方（经中继转发）；服务器 ACK 里的 12 选项是客户端的名字，不算发送方的
            var ack = Decode(Udp("10.0.0.1", "192.168.1.60", 67, 68, Dhcp(2, "PC1", 53, 1, 5, 54, 4, 192, 168, 1, 1)));
            Assert.Equal(5, ack.DhcpMessageType);
            Assert.Equal("192.168.1.1", ack.DhcpServer);
            Assert.Equal("PC1", ack.DhcpHostName);
            Assert.Equal("", ack.HostName);

            // 客户端请求：没有 54 选项时不是服务器；12 选项就是它自己的主机名
            var request = Decode(Udp("192.168.1.60", "255.255.255.255", 68, 67, Dhcp(1, "BACKUP-PC", 53, 1, 3)));
            Assert.Equal(3, request.DhcpMessageType);
            Assert.Equal("", request.DhcpServer);
            Assert.Equal("BACKUP-PC", request.DhcpHostName);
            Assert.Equal("BACKUP-PC", request.HostName);
            Assert.Contains("DHCP 请求 (REQUEST)", request.Info);
        }

        [Fact]
        public void MdnsResponseNamesItsSenderButDnsQueryDoesNot()
        {
            // mDNS 应答没有问题段，只有一条 oa-server.local 的 A 记录（名字未压缩）
            var m = new byte[] { 0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 0,
                9, (byte)'o', (byte)'a', (byte)'-', (byte)'s', (byte)'e', (byte)'r', (byte)'v', (byte)'e', (byte)'r',
                5, (byte)'l', (byte)'o', (byte)'c', (byte)'a', (byte)'l', 0,
                0, 1, 0x80, 1, 0, 0, 0, 120, 0, 4, 192, 168, 1, 10 };
            var mdns = Decode(Udp("192.168.1.10", "224.0.0.251", 5353, 5353, m));
            Assert.True(mdns.DnsPort && mdns.DnsIsResponse && mdns.Broadcast);
            Assert.Equal("oa-server.local", mdns.DnsName);
            Assert.Equal("oa-server", mdns.HostName);

            // 普通 DNS 查询的域名是要访问的对方，不是查询者的主机名
            var query = Decode(PacketBuilder.DnsQuery("192.168.1.5", "192.168.1.1", "oa-server.local"));
            Assert.Equal("oa-server.local", query.DnsName);
            Assert.Equal("", query.HostName);
        }

        [Fact]
        public void TcpFlagsPayloadAndOffsetOverload()
        {
            var synAck = Decode(PacketBuilder.Tcp("192.168.1.10", "192.168.1.60", 445, 50002, 0, 0x12));
            Assert.Equal("SYN|ACK", synAck.Flags);
            // 0x12 is SYN plus ACK, and IsSyn must stay false whenever ACK is also set.
            Assert.False(synAck.IsSyn);
            Assert.Equal(0, synAck.PayloadLength);

            // 包放在大缓冲区的中间，前后是旧数据（实时抓包的接收缓冲区就是这样）
            var packet = PacketBuilder.Tcp("192.168.1.5", "192.168.1.9", 50000, 8080, 4242, 0x19, new byte[] { 1, 2, 3, 4, 5 });
            var buffer = new byte[1000];
            // Filler of 0xEE makes any read before offset 37 or past length yield wrong fields
            // instead of harmless zeros.
            for (int i = 0; i < buffer.Length; i++) buffer[i] = 0xEE;
            Buffer.BlockCopy(packet, 0, buffer, 37, packet.Length);
            var p = Decoder.FromIp(buffer, 37, packet.Length, T, "AA-BB-CC-00-00-01", "AA-BB-CC-00-00-02");
            Assert.NotNull(p);
            Assert.Equal("FIN|PSH|ACK", p.Flags);
            Assert.Equal(5, p.PayloadLength);
            Assert.Equal(4242u, p.Seq);
            Assert.Equal(8080, p.DstPort);
            // Length must be the length argument, not the size of the buffer.
            Assert.Equal(packet.Length, p.Length);
            Assert.Equal("AA-BB-CC-00-00-01", p.SrcMac);

            // length 截在 TCP 头中间：即使缓冲区后面还有其余字节，也只能算截断包
            Assert.Null(Decoder.FromIp(buffer, 37, 30, T, "", ""));
        }

        [Fact]
        public void ForeignOrGarbageInputGivesNull()
        {
            // EtherType 0x86DD is IPv6; only IPv4 frames decode.
            Assert.Null(Decoder.FromEthernet(PacketBuilder.Ethernet("FF-FF-FF-FF-FF-FF", "AA-BB-CC-00-00-01", 0x86DD, new byte[60]), T));
            var packet = PacketBuilder.IcmpEcho("192.168.1.5", "192.168.1.1");
            packet[0] = 0x65;                  // IPv6 版本号
            Assert.Null(Decoder.FromIp(packet, T));
            packet[0] = 0x44;                  // 首部长度 16 字节，小于最小值
            Assert.Null(Decoder.FromIp(packet, T));

            // 以 IPv4 以太网帧开头的随机字节：结果可以是 null 或记录，但绝不能抛异常
            var random = new Random(5);
            for (int i = 0; i < 300; i++)
            {
                // 14-byte Ethernet header plus 0 to 59 random bytes; seed 5 makes every run the
                // same.
                var frame = new byte[14 + random.Next(60)];
                random.NextBytes(frame);
                frame[12] = 0x08; frame[13] = 0x00;
                // 0x45 means IPv4 with a 20-byte header, so decoding gets past the first checks
                // into deeper parsing.
                if (frame.Length > 14) frame[14] = 0x45;
                Decoder.FromEthernet(frame, T);
            }
        }

        [Fact]
        public void AddressClasses()
        {
            foreach (var ip in new[] { "10.1.2.3", "172.16.0.1", "172.31.255.254", "192.168.0.1", "127.0.0.1", "169.254.10.1" })
                Assert.True(Decoder.IsPrivate(ip), ip);
            foreach (var ip in new[] { "172.15.255.255", "172.32.0.1", "192.169.0.1", "100.64.0.1", "8.8.8.8", "no-ip" })
                Assert.False(Decoder.IsPrivate(ip), ip);
            foreach (var ip in new[] { "255.255.255.255", "192.168.1.255", "224.0.0.251", "239.255.255.250" })
                Assert.True(Decoder.IsBroadcastOrMulticast(ip), ip);
            foreach (var ip in new[] { "192.168.1.254", "223.255.255.1", "240.0.0.1", "" })
                Assert.False(Decoder.IsBroadcastOrMulticast(ip), ip);
        }

        private static PacketRecord Decode(byte[] packet)
        {
            var p = Decoder.FromIp(packet, T);
            Assert.NotNull(p);
            return p;
        }

        /// <summary>BOOTP 固定部分 + 魔数 + 选项（可带 12 主机名）+ 结束符。</summary>
        private static byte[] Dhcp(byte op, string hostName, params byte[] options)
        {
            var name = hostName ?? "";
            // Size = 240 fixed bytes + options + (2 + name) when named + 1 end byte; "BACKUP-PC"
            // with 3 option bytes gives 240 + 3 + 11 + 1 = 255.
            var m = new byte[240 + options.Length + (name.Length > 0 ? 2 + name.Length : 0) + 1];
            // htype 1 is Ethernet and hlen is 6.
            m[0] = op; m[1] = 1; m[2] = 6;
            // DHCP magic cookie at offset 236, after the fixed BOOTP fields.
            m[236] = 0x63; m[237] = 0x82; m[238] = 0x53; m[239] = 0x63;
            options.CopyTo(m, 240);
            int at = 240 + options.Length;
            if (name.Length > 0)
            {
                m[at++] = 12; m[at++] = (byte)name.Length;
                // One byte per char, so only ASCII names come through intact.
                foreach (var c in name) m[at++] = (byte)c;
            }
            m[at] = 255;
            return m;
        }

        /// <summary>手写的 IPv4/UDP 包（解码器不校验校验和，这里留 0）。</summary>
        private static byte[] Udp(string src, string dst, int srcPort, int dstPort, byte[] payload)
        {
            var p = new byte[28 + payload.Length];
            // 0x45 is IPv4 with a 20-byte header, TTL is 64 and protocol 17 is UDP; the total
            // length goes big-endian into bytes 2–3.
            p[0] = 0x45; p[2] = (byte)(p.Length >> 8); p[3] = (byte)p.Length; p[8] = 64; p[9] = 17;
            IPAddress.Parse(src).GetAddressBytes().CopyTo(p, 12);
            IPAddress.Parse(dst).GetAddressBytes().CopyTo(p, 16);
            p[20] = (byte)(srcPort >> 8); p[21] = (byte)srcPort; p[22] = (byte)(dstPort >> 8); p[23] = (byte)dstPort;
            // The UDP length covers the 8-byte header plus the payload.
            p[24] = (byte)((8 + payload.Length) >> 8); p[25] = (byte)(8 + payload.Length);
            payload.CopyTo(p, 28);
            return p;
        }
    }
}
