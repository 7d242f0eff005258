/*
 * Runs a fixed sequence of named checks over packet decoding, pcap and pcapng reading, the anomaly
 * rules and report building. Its synthetic packets come from PacketBuilder and DemoFeed, so no
 * capture privileges are needed. Each check is a lambda passed to Check, which catches any
 * exception, records PASS or FAIL in the shared log and counts failures. Assert turns a false
 * condition into such an exception, so a check stops at its first failing assertion. Log,
 * _failures and _workDirectory are static and reset by Run, so one Run must finish before another
 * starts.
 */
namespace LanSniffer;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>内置自检：不依赖抓包权限，覆盖解码、异常规则、统计与报告四大核心逻辑。</summary>
public static class SelfTest
{
    /// <summary>
    /// Collects one line per check across a single Run and is cleared at the start of each Run.
    /// </summary>
    private static readonly StringBuilder Log = new();
    /// <summary>
    /// Counts failed checks, not failed assertions, since a check stops at its first throw.
    /// </summary>
    private static int _failures;
    /// <summary>
    /// This default applies only until Run replaces it. WorkFile builds temporary capture paths
    /// from it.
    /// </summary>
    private static string _workDirectory = Path.GetTempPath();

    /// <summary>运行自检并把结果写到 outputPath；返回退出码（0 = 全部通过）。</summary>
    public static int Run(string outputPath)
    {
        Log.Clear();
        _failures = 0;
        // Temporary files go next to the report. GetDirectoryName returns null for a root path,
        // and then the temp path is used instead. The directory is created before any check writes
        // into it.
        _workDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? Path.GetTempPath();
        Directory.CreateDirectory(_workDirectory);

        // The builder takes the destination MAC first, as in the Ethernet header, so the decoder
        // must report the second MAC as the source. Flag 0x02 is the TCP SYN bit.
        Check("解码：以太网 + IPv4 + TCP SYN", () =>
        {
            var frame = PacketBuilder.Ethernet("AA-BB-CC-00-00-01", "AA-BB-CC-00-00-02", 0x0800,
                PacketBuilder.Tcp("192.168.1.5", "192.168.1.9", 50000, 80, 100, 0x02));
            var p = Decoder.FromEthernet(frame, DateTime.Now);
            Assert(p != null, "解码结果为 null");
            Assert(p.SrcIp == "192.168.1.5", $"源 IP 错误：{p.SrcIp}");
            Assert(p.DstPort == 80, $"目的端口错误：{p.DstPort}");
            Assert(p.IsSyn, "未识别为 SYN");
            Assert(p.SrcMac == "AA-BB-CC-00-00-02", $"源 MAC 错误：{p.SrcMac}");
        });

        Check("解码：ARP 应答", () =>
        {
            // Opcode 2 is an ARP reply. SrcIp and SrcMac must come from the ARP sender fields.
            var frame = PacketBuilder.Arp(2, "B4-0F-3B-11-22-33", "192.168.1.1", "00-11-22-33-44-55", "192.168.1.50");
            var p = Decoder.FromEthernet(frame, DateTime.Now);
            Assert(p != null, "ARP 解码失败");
            Assert(p.Proto == Proto.Arp, "协议不是 ARP");
            Assert(p.SrcIp == "192.168.1.1", "ARP 发送方 IP 错误");
            Assert(p.SrcMac == "B4-0F-3B-11-22-33", "ARP 发送方 MAC 错误");
        });

        Check("解码：DNS 查询与 NXDOMAIN", () =>
        {
            var query = PacketBuilder.DnsQuery("192.168.1.5", "192.168.1.1", "www.example.com");
            // FromIp is used because these builders produce bare IP packets; the pcap check below
            // wraps them in Ethernet itself.
            var q = Decoder.FromIp(query, DateTime.Now);
            Assert(q != null && q.DnsPort, "DNS 查询未标记");
            Assert(q.DnsName == "www.example.com", $"查询域名错误：{q.DnsName}");
            Assert(!q.DnsIsResponse, "查询被误判为响应");

            // Rcode 3 is NXDOMAIN. The response must also carry the query name, so the record ties
            // the error to a domain.
            var nx = PacketBuilder.DnsResponse("192.168.1.1", "192.168.1.5", "no-such-host.example.com", 3);
            var r = Decoder.FromIp(nx, DateTime.Now);
            Assert(r != null && r.DnsIsResponse && r.DnsRcode == 3, "NXDOMAIN 未识别");
            Assert(r.DnsName == "no-such-host.example.com", $"响应域名错误：{r.DnsName}");
        });

        Check("解码：HTTP Basic 认证", () =>
        {
            // The request is built with the sixth argument set to true, and must be flagged as
            // Basic authentication with its Host header extracted.
            var pkt = PacketBuilder.Http("192.168.1.5", "192.168.1.9", 50010, "POST /login.asp HTTP/1.1", "oa.local", true);
            var p = Decoder.FromIp(pkt, DateTime.Now);
            Assert(p != null, "HTTP 解码失败");
            Assert(p.HttpHost == "oa.local", $"Host 头错误：{p.HttpHost}");
            Assert(p.HttpBasic, "未识别 Basic 认证");
        });

        Check("解码：HTTP 表单口令", () =>
        {
            // Here the credential sits in the form body rather than a header, so HttpPassword must
            // come from the payload.
            var pkt = PacketBuilder.Http("192.168.1.5", "192.168.1.9", 50011, "POST /login HTTP/1.1", "192.168.1.9", false, "user=admin&password=Admin123");
            var p = Decoder.FromIp(pkt, DateTime.Now);
            Assert(p != null && p.HttpPassword, "未识别明文口令字段");
        });

        Check("解码：TLS ClientHello SNI", () =>
        {
            // The server name has to be read from the TLS ClientHello itself; no DNS or HTTP
            // packet carries it here.
            var pkt = PacketBuilder.TlsClientHello("192.168.1.5", "104.16.1.1", 50012, "www.example.org");
            var p = Decoder.FromIp(pkt, DateTime.Now);
            Assert(p != null, "TLS 解码失败");
            Assert(p.Sni == "www.example.org", $"SNI 解析错误：{p.Sni}");
        });

        // Negative cases: a 2-byte IP packet and an 8-byte frame are shorter than the minimum IPv4
        // (20) and Ethernet (14) headers. Both decoders must return null instead of throwing. ICMP
        // type 8 is an echo request.
        Check("解码：ICMP / 截断包", () =>
        {
            var icmp = Decoder.FromIp(PacketBuilder.IcmpEcho("192.168.1.5", "192.168.1.1"), DateTime.Now);
            Assert(icmp != null && icmp.Proto == Proto.Icmp && icmp.IcmpType == 8, "ICMP Echo 识别错误");
            Assert(Decoder.FromIp(new byte[] { 0x45, 0x00 }, DateTime.Now) == null, "截断包应返回 null");
            Assert(Decoder.FromEthernet(new byte[8], DateTime.Now) == null, "过短以太网帧应返回 null");
        });

        Check("pcap 写入 → 读取回环", () =>
        {
            // WorkFile embeds the process id, so parallel self-test processes do not share a
            // temporary name.
            var path = WorkFile("pcap");
            var t0 = DateTime.Now;
            // Five frames, one second apart, each covering a different protocol. The ARP builder
            // already produces a full frame, while the others are wrapped in Ethernet.
            var frames = new List<PcapFrame>
            {
                new() { Time = t0, Data = PacketBuilder.Arp(1, "AA-BB-CC-00-00-02", "192.168.1.5", "00-00-00-00-00-00", "192.168.1.1") },
                new() { Time = t0.AddSeconds(1), Data = PacketBuilder.Ethernet("AA-BB-CC-00-00-02", "AA-BB-CC-00-00-01", 0x0800,
                    PacketBuilder.Http("192.168.1.5", "192.168.1.9", 50010, "GET / HTTP/1.1", "web.local")) },
                new() { Time = t0.AddSeconds(2), Data = PacketBuilder.Ethernet("AA-BB-CC-00-00-02", "AA-BB-CC-00-00-01", 0x0800,
                    PacketBuilder.DnsQuery("192.168.1.5", "192.168.1.1", "a.b.c.example.com")) },
                new() { Time = t0.AddSeconds(3), Data = PacketBuilder.Ethernet("AA-BB-CC-00-00-02", "AA-BB-CC-00-00-01", 0x0800,
                    PacketBuilder.TlsClientHello("192.168.1.5", "93.184.216.34", 50013, "secure.example.net")) },
                new() { Time = t0.AddSeconds(4), Data = PacketBuilder.Ethernet("AA-BB-CC-00-00-02", "AA-BB-CC-00-00-01", 0x0800,
                    PacketBuilder.IcmpEcho("192.168.1.5", "192.168.1.1")) },
            };
            try
            {
                // Writing and then reading back checks both directions. The finally block removes
                // the file even when an assertion throws.
                PcapFile.Write(path, frames);
                var decoded = new List<PacketRecord>();
                var summary = PcapFile.Load(path, decoded.Add);
                Assert(summary.Packets == 5, $"pcap 包数应为 5，实际 {summary.Packets}");
                Assert(decoded.Count == 5, $"解码记录应为 5，实际 {decoded.Count}");
                Assert(decoded.Any(r => r.Proto == Proto.Arp), "缺少 ARP 记录");
                Assert(decoded.Any(r => r.HttpHost == "web.local"), "缺少 HTTP Host 记录");
                Assert(decoded.Any(r => r.DnsName == "a.b.c.example.com"), "缺少 DNS 记录");
                Assert(decoded.Any(r => r.Sni == "secure.example.net"), "缺少 SNI 记录");
                Assert(decoded.Any(r => r.IcmpType == 8), "缺少 ICMP 记录");
            }
            finally { try { File.Delete(path); } catch { } }
        });

        Check("原始 IP 的 pcap（导出格式）往返", () =>
        {
            // 结构化导出写的就是这种格式：LINKTYPE_RAW（101），没有链路层头
            var path = WorkFile("raw.pcap");
            try
            {
                var frames = new List<PcapFrame>
                {
                    new() { Time = DateTime.Now, Data = PacketBuilder.Tcp("192.168.1.5", "192.168.1.9", 50000, 80, 1, 0x18, Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: raw.test\r\n\r\n")) },
                    new() { Time = DateTime.Now.AddSeconds(1), Data = PacketBuilder.DnsQuery("192.168.1.5", "192.168.1.1", "raw.example.com") },
                };
                // Link type 101 means the records hold bare IP packets. Load must detect this and
                // skip Ethernet parsing, which the LinkType prefix assertion confirms.
                PcapFile.Write(path, frames, 101u);

                var decoded = new List<PacketRecord>();
                var summary = PcapFile.Load(path, decoded.Add);
                Assert(summary.Packets == 2, $"原始 IP pcap 包数应为 2，实际 {summary.Packets}");
                Assert(summary.LinkType.StartsWith("原始 IP", StringComparison.Ordinal), $"链路类型应为原始 IP：{summary.LinkType}");
                Assert(decoded.Any(r => r.HttpHost == "raw.test"), "原始 IP pcap 未解析出 HTTP Host");
                Assert(decoded.Any(r => r.DnsName == "raw.example.com"), "原始 IP pcap 未解析出 DNS");
            }
            finally { try { File.Delete(path); } catch { } }
        });

        Check("pcapng 读取", () =>
        {
            var path = WorkFile("pcapng");
            try
            {
                var frame = PacketBuilder.Ethernet("AA-BB-CC-00-00-02", "AA-BB-CC-00-00-01", 0x0800,
                    PacketBuilder.DnsQuery("192.168.1.5", "192.168.1.1", "ng.example.com"));
                // The pcapng bytes are built by hand rather than by PcapFile, so the reader is
                // checked against an independent writer.
                File.WriteAllBytes(path, BuildPcapNg(frame));
                var decoded = new List<PacketRecord>();
                var summary = PcapFile.Load(path, decoded.Add);
                Assert(summary.Format == "pcapng", $"未识别为 pcapng：{summary.Format}");
                Assert(decoded.Count == 1, $"pcapng 记录数应为 1，实际 {decoded.Count}");
                Assert(decoded[0].DnsName == "ng.example.com", $"pcapng 内 DNS 解析错误：{decoded[0].DnsName}");
            }
            finally { try { File.Delete(path); } catch { } }
        });

        Check("异常规则：演示流量应命中主要类型", () =>
        {
            var analyzer = new Analyzer(new[] { "192.168.1.100" }, "192.168.1.1");
            // Canned demo traffic goes through a fresh analyzer. Every listed rule type must fire
            // at least once.
            DemoFeed.Feed(analyzer, null, null);
            var snapshot = analyzer.Snapshot();
            var required = new[] { "port-scan", "syn-flood", "dns-nxdomain", "dns-tunnel", "cleartext-cred", "rogue-dhcp", "arp-change", "broadcast-storm", "mining-port", "public-service", "ping-sweep", "telnet", "cleartext-http", "bandwidth" };
            var missing = required.Where(t => snapshot.Anomalies.All(a => a.Type != t)).ToList();
            var types = string.Join(",", snapshot.Anomalies.Select(a => a.Type));
            // On failure, the message lists what did fire along with totals. Bytes are shown in
            // MiB, so 5,242,880 bytes prints as 5.0 MB.
            Assert(missing.Count == 0, $"未命中规则：{string.Join(",", missing)}（实际命中：{types}；包数 {snapshot.TotalPackets:N0}，流量 {snapshot.TotalBytes / 1024.0 / 1024.0:N1} MB）");
            // A score below 70 and at least one high-severity anomaly show that the score reacts
            // to the injected problems.
            Assert(snapshot.HealthScore < 70, $"演示流量下健康评分应偏低，实际 {snapshot.HealthScore}");
            Assert(snapshot.Anomalies.Any(a => a.Severity == Severity.High), "演示流量应至少产生 1 个高危异常");
            Assert(snapshot.Hosts.Count > 5, $"主机统计数量过少：{snapshot.Hosts.Count}");
            Assert(snapshot.Conversations.Count > 0, "会话统计为空");

            // The rendered report must contain the health-score and port-scan texts, which ties
            // rule hits to the output.
            var report = ReportBuilder.Build(analyzer, "测试网卡", "自检", false);
            Assert(report.Contains("健康评分"), "报告缺少健康评分");
            Assert(report.Contains("端口扫描"), "报告缺少端口扫描结论");
        });

        Check("异常规则：干净流量不应误报高危", () =>
        {
            // 构造一组正常的 Web 访问：多个端口、合理的包数比例、无异常目标
            var analyzer = new Analyzer(new[] { "192.168.1.100" }, "192.168.1.1");
            // The fixed seed makes packet lengths repeatable, so a false positive fails the same
            // way on every run.
            var rng = new Random(7);
            for (var i = 0; i < 300; i++)
            {
                // 300 packets spaced 30 ms apart span about nine seconds, all from one host to one
                // remote on port 443. Source ports increase by one (i % 500 never wraps below
                // 300), and lengths fall between 200 and 599 bytes.
                var p = new PacketRecord
                {
                    Time = DateTime.Now.AddMilliseconds(i * 30),
                    SrcIp = "192.168.1.100", DstIp = "93.184.216.34", Proto = Proto.Tcp,
                    SrcPort = 50000 + i % 500, DstPort = 443, Length = 200 + rng.Next(400),
                    Flags = "PSH|ACK", Transport = "TCP", Info = "443 → 443 [PSH|ACK]"
                };
                analyzer.Ingest(p);
            }
            var snapshot = analyzer.Snapshot();
            Assert(!snapshot.Anomalies.Any(a => a.Severity == Severity.High), $"正常流量误报高危：{string.Join(",", snapshot.Anomalies.Where(a => a.Severity == Severity.High).Select(a => a.Type))}");
            // Clean traffic must reach 80, while demo traffic must stay under 70.
            Assert(snapshot.HealthScore >= 80, $"正常流量健康评分过低：{snapshot.HealthScore}");
        });

        Check("健康评分与快照一致性", () =>
        {
            var analyzer = new Analyzer(new[] { "192.168.1.100" }, "192.168.1.1");
            DemoFeed.Feed(analyzer, null, null);
            var snapshot = analyzer.Snapshot();
            // The snapshot score must equal the live property read right after it, so nothing in
            // between may change the score.
            Assert(snapshot.HealthScore == analyzer.HealthScore, "快照评分与实时评分不一致");
            Assert(snapshot.Anomalies.Count > 5, "快照异常数量异常");
            Assert(snapshot.ProtoPackets.ContainsKey(Proto.Tcp) || snapshot.ProtoPackets.ContainsKey(Proto.Udp), "协议统计为空");
        });

        // The result header comes first and the per-check log follows. A failed write is ignored,
        // and the return value still carries the outcome.
        var sb = new StringBuilder();
        sb.AppendLine("局域网抓包分析工具 自检报告");
        sb.AppendLine($"时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"结果：{(_failures == 0 ? "全部通过" : $"{_failures} 项失败")}");
        sb.AppendLine();
        sb.Append(Log);
        try { File.WriteAllText(outputPath, sb.ToString(), new UTF8Encoding(true)); } catch { }
        return _failures == 0 ? 0 : 1;
    }

    private static string WorkFile(string extension)
        => Path.Combine(_workDirectory, $"selftest-{Process.GetCurrentProcess().Id}.{extension}");

    /// <summary>
    /// Any exception type counts as a failure, not only those from Assert. Only its message is
    /// logged, not the stack trace.
    /// </summary>
    private static void Check(string name, Action action)
    {
        try { action(); Log.AppendLine($"[PASS] {name}"); }
        catch (Exception ex) { _failures++; Log.AppendLine($"[FAIL] {name}：{ex.Message}"); }
    }

    private static void Assert(bool condition, string message)
    {
        // The exception only carries the message, since Check catches every type anyway.
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>把一个以太网帧包成最小的 pcapng（SHB + IDB + EPB）文件。</summary>
    private static byte[] BuildPcapNg(byte[] frame, long timestampMicros = 0)
    {
        // BinaryWriter writes little-endian, matching the byte-order magic in the section header,
        // so every length field is read in that order.
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // Section Header Block
        w.Write(0x0A0D0D0A); w.Write(28); w.Write(0x1A2B3C4D); w.Write((ushort)1); w.Write((ushort)0); w.Write(-1L); w.Write(28);
        // Interface Description Block：LINKTYPE_ETHERNET，snaplen 262144
        w.Write(1); w.Write(20); w.Write((ushort)1); w.Write((ushort)0); w.Write(262144); w.Write(20);
        // 时间戳默认为当前时间，EPB 携带的是微秒相对 1970 的值
        int padded = (frame.Length + 3) / 4 * 4;
        // Each block repeats its total length at both ends. The section header is 28 bytes, the
        // interface block 20, and the packet block 32 fixed bytes plus data padded to four. For
        // example, a 75-byte frame pads to 76, giving a 108-byte block.
        int total = 32 + padded;
        // The default timestamp has only whole-second precision, because Unix seconds are
        // multiplied up. With no resolution option in the interface block, readers use the default
        // microsecond unit. Passing 0 explicitly also yields the current time.
        long micros = timestampMicros == 0 ? Bin.ToUnixSeconds(DateTime.Now) * 1_000_000L : timestampMicros;
        // Type 6 is the Enhanced Packet Block. Interface id 0 refers to the only interface block,
        // and the 64-bit timestamp is written high word first.
        w.Write(6); w.Write(total); w.Write(0); w.Write((uint)(micros >> 32)); w.Write((uint)(micros & 0xFFFFFFFF));
        w.Write(frame.Length); w.Write(frame.Length);
        w.Write(frame);
        // Zero bytes fill the data up to the next four-byte boundary.
        for (int i = frame.Length; i < padded; i++) w.Write((byte)0);
        w.Write(total);
        // Flushes the writer so that all buffered bytes reach the stream before ToArray copies it.
        w.Flush();
        return ms.ToArray();
    }
}
