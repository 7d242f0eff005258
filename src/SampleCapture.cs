/*
 * Builds a synthetic capture file: frames made by PacketBuilder are collected group by group
 * through Add, then sorted by time and handed to PcapFile.Write. Every timestamp is an offset in
 * seconds from a base one minute before the call, and the groups occupy mostly separate windows
 * within that minute, the last frame falling at about 59 s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LanSniffer
{
    /// <summary>
    /// 生成示例 pcap。
    /// 用于在没有网卡、不方便开实时抓包时，用数据文件跑通分析/报告流程。包含
    /// DNS、HTTPS(SNI)、HTTP(Host+凭据)、端口扫描、DNS 隧道、ARP 欺骗、ICMP
    /// 扫描、大流量主机等，尽量覆盖分析器的各条检测路径。
    /// </summary>
    public static class SampleCapture
    {
        public static void Write(string path)
        {
            List<PcapFrame> frames = new List<PcapFrame>();
            // Starting 60 s in the past keeps every frame timestamp, up to the last at about
            // 58.997 s, earlier than the moment the file is written.
            DateTime now = DateTime.Now.AddSeconds(-60);

            string client = "192.168.1.100";
            string gateway = "192.168.1.1";
            string victim = "192.168.1.10";
            string gwMac = "B4-0F-3B-11-22-33";

            // DNS 查询 + HTTPS ClientHello（带 SNI）
            for (int i = 0; i < 12; i++)
            {
                // With i from 0 to 11, i % 3 == 0 holds for 0, 3, 6 and 9, giving 4 queries for
                // the first name and 8 for the second; 0x0800 is the IPv4 EtherType.
                Add(frames, now, PacketBuilder.Ethernet("00-11-22-33-44-55", gwMac, 0x0800, PacketBuilder.DnsQuery(client, gateway,
                    i % 3 == 0 ? "www.example.com" : "update.example.net", 1, 0x1234)), i * 2.0);
                Add(frames, now, PacketBuilder.Ethernet("00-11-22-33-44-55", gwMac, 0x0800, PacketBuilder.TlsClientHello(client, "93.184.216.34", 50000 + i, "www.example.com", 2000)), i * 2.0 + 0.2);
            }

            // 端口扫描：一个主机快速 SYN 大量端口
            for (int port = 21; port <= 80; port++)
            {
                // Ports 21 through 80 give 60 SYN-only packets (flag 0x02), 0.05 s apart, so the
                // whole sweep spans 3 seconds.
                Add(frames, now, PacketBuilder.Ethernet("00-11-22-33-44-55", "AA-BB-CC-00-00-66", 0x0800,
                    PacketBuilder.Tcp("192.168.1.66", victim, 40000 + port, port, 0, 0x02, null, 64240)), 26 + port * 0.05);
            }

            // 明文 HTTP POST + FTP PASS（明文凭据）
            Add(frames, now, PacketBuilder.Ethernet("00-11-22-33-44-55", gwMac, 0x0800,
                PacketBuilder.Http(client, victim, 50100, "POST /login.asp HTTP/1.1", "oa.local", true, null, 1000)), 30);
            // Flags 0x18 are PSH and ACK, marking a data-carrying segment sent to the FTP control
            // port.
            Add(frames, now, PacketBuilder.Ethernet("00-11-22-33-44-55", gwMac, 0x0800,
                PacketBuilder.Tcp(client, victim, 50101, 21, 1, 0x18, Encoding.ASCII.GetBytes("PASS P@ssw0rd\r\n"), 64240)), 31);

            // DNS 隧道：大量外发长子域名
            for (int i = 0; i < 18; i++)
            {
                // Each of the 18 iterations builds a unique subdomain from 100000 + i, and its
                // response follows 0.05 s after the query.
                Add(frames, now, PacketBuilder.Ethernet("00-11-22-33-44-55", "AA-BB-CC-00-00-30", 0x0800,
                    PacketBuilder.DnsQuery("192.168.1.30", gateway,
                        "x" + (100000 + i) + "-track.example.top", 1, 0x1234)), 32 + i * 0.3);
                Add(frames, now, PacketBuilder.Ethernet("00-11-22-33-44-55", "AA-BB-CC-00-00-30", 0x0800,
                    PacketBuilder.DnsResponse(gateway, "192.168.1.30",
                        "x" + (100000 + i) + "-track.example.top", 3, 1, null, 0x1234)),
                    32.05 + i * 0.3);
            }

            // ARP 欺骗：同一 IP 关联两个 MAC（一次应答 + 重复通告）
            Add(frames, now, PacketBuilder.Arp(2, gwMac, gateway, "AA-00-11-22-33-44", client), 40);
            // The same gateway IP is now announced with a second MAC, repeated twice, after the
            // first announcement used the gateway's own MAC.
            Add(frames, now, PacketBuilder.Arp(2, "00-11-22-33-44-99", gateway, "AA-00-11-22-33-44", client), 42);
            Add(frames, now, PacketBuilder.Arp(2, "00-11-22-33-44-99", gateway, "AA-00-11-22-33-44", client), 43);

            // ICMP 扫描
            for (int i = 1; i <= 20; i++)
            {
                // The sweep hits 20 consecutive addresses in 1 second, each frame sent to the
                // broadcast MAC.
                Add(frames, now, PacketBuilder.Ethernet("FF-FF-FF-FF-FF-FF", "AA-BB-CC-00-00-66", 0x0800,
                    PacketBuilder.IcmpEcho("192.168.1.66", "192.168.1." + i, false)), 45 + i * 0.05);
            }

            // 大流量主机
            for (int i = 0; i < 3000; i++)
            {
                // 3000 frames with 1400-byte payloads, 0.003 s apart, add about 4.2 MB in roughly
                // 9 seconds from one host to port 445.
                Add(frames, now, PacketBuilder.Ethernet("00-11-22-33-44-55", "AA-BB-CC-00-00-60", 0x0800,
                    PacketBuilder.Tcp("192.168.1.60", victim, 50200, 445, 1, 0x18, new byte[1400], 64240)), 50 + i * 0.003);
            }

            // Sorting makes the file chronological regardless of the order the groups were added;
            // OrderBy is stable, so frames with equal times keep insertion order.
            PcapFile.Write(path, frames.OrderBy(f => f.Time));
        }

        /// <summary>
        /// Converts the offset in seconds into an absolute frame time from the shared base.
        /// </summary>
        private static void Add(List<PcapFrame> frames, DateTime now, byte[] frame, double seconds)
        {
            frames.Add(new PcapFrame { Time = now.AddSeconds(seconds), Data = frame });
        }
    }
}
