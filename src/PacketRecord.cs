// ============================================================================
// NetSniffer.cs —— 解码后的报文记录
// Windows 局域网网速监控 + 抓包分析 + 网络卡顿诊断
// ============================================================================
using System;

namespace LanSniffer
{
    // ------------------------------------------------------------------
    // 一个解码后的报文
    // ------------------------------------------------------------------
    public sealed class PacketRecord
    {
        /// <summary>
        /// Defaults to construction time; LiveCapture passes the receive time to the decoder.
        /// </summary>
        public DateTime Time { get; set; } = DateTime.Now;
        public Proto Proto { get; set; }
        public string SrcIp { get; set; } = "";
        public int SrcPort { get; set; }
        public string DstIp { get; set; } = "";
        public int DstPort { get; set; }
        public string SrcMac { get; set; } = "";
        public string DstMac { get; set; } = "";
        public int Length { get; set; }      // 报文总长度（字节）

        // TCP 专用
        public uint Seq { get; set; }
        public uint AckNo { get; set; }
        public string Flags { get; set; } = "";
        public int PayloadLength { get; set; }

        // 概览 / Info 列
        public string Info { get; set; } = "";
        public string Sni { get; set; } = "";         // TLS ClientHello 域名
        public string HttpHost { get; set; } = "";     // 明文 HTTP Host
        public string Transport { get; set; } = "";    // TCP / UDP

        // 原始字节
        public byte[] Raw { get; set; }

        // 解码附加信息
        public int Ttl { get; set; }
        public bool Broadcast { get; set; }
        public bool DnsPort { get; set; }
        public int DnsQueryType { get; set; }    // DNS 查询的类型（可为 0）
        public string DnsName { get; set; } = "";            // DNS 查询的域名
        public bool DnsIsResponse { get; set; }
        public int DnsRcode { get; set; }
        public int DhcpMessageType { get; set; }            // 53 选项
        public string DhcpServer { get; set; } = "";        // DHCP 服务器
        public string DhcpHostName { get; set; } = "";      // 12 选项
        public bool HttpBasic { get; set; }                 // Basic 认证明文口令
        public bool HttpPassword { get; set; }              // POST 表单含 password
        public string HostName { get; set; } = "";          // HTTP Host / TLS SNI / DNS 域名 / DHCP hostname
        public bool FtpPassword { get; set; }               // FTP PASS 口令
        public int IcmpType { get; set; }                   // ICMP 类型

        /// <summary>
        /// True only for a TCP packet whose flag text contains SYN and not ACK, so a SYN-ACK reply
        /// is excluded; the test is a plain substring search on Flags.
        /// </summary>
        public bool IsSyn { get { return Proto == Proto.Tcp && Flags.IndexOf("SYN", StringComparison.Ordinal) >= 0 && Flags.IndexOf("ACK", StringComparison.Ordinal) < 0; } }
        /// <summary>
        /// True for any TCP packet whose flag text contains RST, whatever other flags are set.
        /// </summary>
        public bool IsRst { get { return Proto == Proto.Tcp && Flags.IndexOf("RST", StringComparison.Ordinal) >= 0; } }

        public string ProtoText
        {
            get
            {
                // Any Proto value without its own case shows the generic label.
                switch (Proto)
                {
                    case Proto.Arp: return "ARP";
                    case Proto.Tcp: return "TCP";
                    case Proto.Udp: return "UDP";
                    case Proto.Icmp: return "ICMP";
                    case Proto.Igmp: return "IGMP";
                    default: return "其他";
                }
            }
        }
        /// <summary>
        /// The port is appended only when positive, so records whose port is 0 show the bare IP.
        /// </summary>
        public string SrcText { get { return SrcPort > 0 ? SrcIp + ":" + SrcPort : SrcIp; } }
        public string DstText { get { return DstPort > 0 ? DstIp + ":" + DstPort : DstIp; } }
    }
}
