using System;
using System.Linq;
using Xunit;

namespace LanSniffer.Tests
{
    public class AnalyzerTests
    {
        /// <summary>会话的服务名取自知名端口那一端，而不是客户端的临时端口。</summary>
        [Fact]
        public void ConversationServiceComesFromWellKnownPort()
        {
            var analyzer = new Analyzer(new[] { "192.168.1.100" }, "192.168.1.1");
            analyzer.Ingest(Decoder.FromIp(PacketBuilder.TlsClientHello("192.168.1.100", "93.184.216.34", 50000, "a.example"), DateTime.Now));
            analyzer.Ingest(Decoder.FromIp(PacketBuilder.DnsQuery("192.168.1.100", "192.168.1.1", "a.example"), DateTime.Now));
            // Sorted before comparing, so the order of conversations in the snapshot does not
            // matter.
            var services = analyzer.Snapshot().Conversations.Select(c => c.Service).OrderBy(s => s).ToList();
            Assert.Equal(new[] { "DNS", "HTTPS" }, services);
        }

        /// <summary>像读文件那样按包时间导入（没有 Tick）：60 个广播夹在 600 个单播里（约 9%），不算广播风暴。</summary>
        [Fact]
        public void LowBroadcastShareInFileIsNoStorm()
        {
            var analyzer = new Analyzer(new[] { "192.168.1.100" }, "192.168.1.1");
            var t0 = new DateTime(2026, 1, 1, 12, 0, 0);
            // Every 11th packet (i = 0, 11, …, 649) is an ARP broadcast: 60 of 660. The rest are
            // 600 unicast TCP packets spread over about 8.6 s at 13 ms apart.
            for (int i = 0; i < 660; i++)
            {
                var time = t0.AddMilliseconds(i * 13);
                if (i % 11 == 0)
                    analyzer.Ingest(Decoder.FromEthernet(PacketBuilder.Arp(1, "00-11-22-33-44-55", "192.168.1.1", "00-00-00-00-00-00", "192.168.1.100"), time));
                else
                    analyzer.Ingest(Decoder.FromIp(PacketBuilder.Tcp("192.168.1.100", "192.168.1.20", 50000, 445, (uint)i, 0x18, new byte[100]), time));
            }
            Assert.DoesNotContain(analyzer.Snapshot().Anomalies, a => a.Type == "broadcast-storm");
        }

        /// <summary>回环网卡上两端 IP 相同：两个方向仍是一条会话，带握手 RTT。</summary>
        [Fact]
        public void LoopbackFlowIsOneConversationWithRtt()
        {
            var analyzer = new Analyzer(new[] { "127.0.0.1" }, "");
            var t0 = new DateTime(2026, 1, 1, 12, 0, 0);
            // The flags are SYN (0x02), SYN-ACK (0x12), ACK (0x10) and PSH-ACK (0x18). The RTT is
            // SYN to SYN-ACK, which is 35 ms.
            analyzer.Ingest(Decoder.FromIp(PacketBuilder.Tcp("127.0.0.1", "127.0.0.1", 51000, 80, 1000, 0x02), t0));
            analyzer.Ingest(Decoder.FromIp(PacketBuilder.Tcp("127.0.0.1", "127.0.0.1", 80, 51000, 5000, 0x12), t0.AddMilliseconds(35)));
            analyzer.Ingest(Decoder.FromIp(PacketBuilder.Tcp("127.0.0.1", "127.0.0.1", 51000, 80, 1001, 0x10), t0.AddMilliseconds(36)));
            analyzer.Ingest(Decoder.FromIp(PacketBuilder.Tcp("127.0.0.1", "127.0.0.1", 51000, 80, 1001, 0x18, new byte[300]), t0.AddMilliseconds(37)));
            var conv = Assert.Single(analyzer.Snapshot().Conversations);
            Assert.Equal(4, conv.Packets);
            Assert.Equal(35, conv.RttMs, 1);
        }

        /// <summary>本地解析器替 10 台主机各答 21 个 NXDOMAIN：失败算在提问的主机上，解析器既不算 DNS 高频也不算解析失败。</summary>
        [Fact]
        public void DnsAnswersCountForTheAskingHostNotTheResolver()
        {
            var analyzer = new Analyzer(new[] { "192.168.1.100" }, "192.168.1.1");
            var t0 = new DateTime(2026, 1, 1, 12, 0, 0);
            // 21 rounds × 10 clients gives 210 query/response pairs, so each client gets 21
            // NXDOMAIN answers within about 6.3 s.
            for (int round = 0; round < 21; round++)
                for (int c = 0; c < 10; c++)
                {
                    var client = "192.168.1." + (30 + c);
                    var name = "x" + round + "-" + c + ".example.top";
                    var time = t0.AddMilliseconds(round * 300 + c * 10);
                    analyzer.Ingest(Decoder.FromIp(PacketBuilder.DnsQuery(client, "192.168.1.1", name), time));
                    analyzer.Ingest(Decoder.FromIp(PacketBuilder.DnsResponse("192.168.1.1", client, name, 3), time.AddMilliseconds(5)));
                }
            var anomalies = analyzer.Snapshot().Anomalies;
            Assert.DoesNotContain(anomalies, a => a.Subject == "192.168.1.1");
            // The prefix matches the clients .30 to .39, so exactly one anomaly is expected per
            // asking host.
            Assert.Equal(10, anomalies.Count(a => a.Type == "dns-nxdomain" && a.Subject.StartsWith("192.168.1.3")));
        }

        /// <summary>两台设备入网时用未分配地址 0.0.0.0 发 ARP 探测，不是 IP/MAC 绑定变化。</summary>
        [Fact]
        public void ArpProbesFromUnassignedAddressAreNoBindingChange()
        {
            var analyzer = new Analyzer(new[] { "192.168.1.100" }, "192.168.1.1");
            var t0 = new DateTime(2026, 1, 1, 12, 0, 0);
            analyzer.Ingest(Decoder.FromEthernet(PacketBuilder.Arp(1, "00-11-22-33-44-01", "0.0.0.0", "00-00-00-00-00-00", "192.168.1.50"), t0));
            analyzer.Ingest(Decoder.FromEthernet(PacketBuilder.Arp(1, "00-11-22-33-44-02", "0.0.0.0", "00-00-00-00-00-00", "192.168.1.51"), t0.AddSeconds(1)));
            Assert.Empty(analyzer.Snapshot().Anomalies);
        }

        /// <summary>抓包已持续 26 小时：报告的持续时间不因满一天而回绕。</summary>
        [Fact]
        public void ReportDurationKeepsWholeDays()
        {
            var analyzer = new Analyzer(new[] { "192.168.1.100" }, "192.168.1.1");
            // StartedAt is set through reflection. Here 26 h 05 min must print as "26:05:" and not
            // wrap to "02:05:".
            typeof(Analyzer).GetProperty("StartedAt").SetValue(analyzer, DateTime.Now.AddHours(-26).AddMinutes(-5));
            Assert.Contains("持续时间：26:05:", ReportBuilder.Build(analyzer, "测试网卡", "实时", true));
        }
    }
}
