// ============================================================================
// LagDiagnoser.cs —— 专为《网游》设计的「网络卡顿问题检测」。
//
// 游戏是实时交互的：网速够、带宽够，也会因为时延抖动、丢包、重传、DNS 慢
// 而变卡。本类做四件事：
//   1) 后台持续 ping 网关（排除局域网/纯 WiFi 链路问题）；
//   2) 后台持续 ping 公网（判断出口/运营商问题）；
//   3) 测 DNS 解析耗时（排除 DNS 导致的「打开游戏/登录慢」）；
//   4) 汇总抓包得到的 TCP 重传率、广播报文、本机带宽占用，给出结论。
// ============================================================================
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanSniffer
{
    /// <summary>实时指标与诊断快照。</summary>
    public sealed class LagDiagnoser : IDisposable
    {
        /// <summary>
        /// Empty when no gateway was given; the loop then skips gateway pings, and the gateway
        /// rules in BuildReport see no samples.
        /// </summary>
        private readonly string _gateway;
        /// <summary>
        /// Must be an IP literal, because DnsOnce parses it with IPAddress.Parse; a host name makes
        /// every DNS probe count as a failure.
        /// </summary>
        private readonly string _dns;
        /// <summary>
        /// Empty means SampleNic reads the first interface the system enumerates instead of
        /// matching one by name.
        /// </summary>
        private readonly string _nicName;
        /// <summary>
        /// Supplies TCP totals, byte counts and broadcast stats to Snapshot; it is used without a
        /// null check, so Snapshot and BuildReport need a real instance.
        /// </summary>
        private readonly Analyzer _analyzer;

        private Thread _thread;
        /// <summary>
        /// Cancelled by Dispose; both the loop condition and the one-second delay between passes
        /// observe it.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        /// <summary>
        /// Reset by Start; Snapshot measures the report's Seconds from this moment.
        /// </summary>
        private DateTime _started = DateTime.Now;

        // 累计样本（线程安全用 lock）
        private readonly List<double> _gatewayRtts = new List<double>();
        /// <summary>
        /// Only successful probes are added, in milliseconds, so each list's count is the number of
        /// replies, and loss comes from comparing it with the sent counters.
        /// </summary>
        private readonly List<double> _internetRtts = new List<double>();
        private readonly List<double> _dnsTimes = new List<double>();
        /// <summary>
        /// Incremented for every attempt, reply or not, so Snapshot can derive loss as sent minus
        /// stored replies.
        /// </summary>
        private int _gatewaySent, _internetSent;
        /// <summary>
        /// Bumped with Interlocked; a DnsOnce result of -1 lands here instead of in _dnsTimes, so
        /// total queries are successes plus failures.
        /// </summary>
        private int _dnsFailures;

        // 网卡错误计数（Windows 提供的累计值，采样相减得增量）
        private long _nicInErrorsBase = -1, _nicOutErrorsBase = -1, _nicInDiscardsBase = -1, _nicOutDiscardsBase = -1;
        /// <summary>
        /// Growth since the first NIC sample, recomputed from the baseline on each sample rather
        /// than summed.
        /// </summary>
        private long _nicInErrors, _nicOutErrors, _nicInDiscards, _nicOutDiscards;
        /// <summary>
        /// Link speed of the sampled interface, 0 when unknown; BuildReport skips both bandwidth
        /// rules at 0.
        /// </summary>
        private double _linkMbps;   // 链路速率

        public LagDiagnoser(string gateway, string dnsServer, string nicName, Analyzer analyzer)
        {
            _gateway = gateway ?? "";
            // A null or empty DNS server falls back to a fixed public resolver.
            _dns = string.IsNullOrEmpty(dnsServer) ? "114.114.114.114" : dnsServer;
            _nicName = nicName ?? "";
            _analyzer = analyzer;
        }

        /// <summary>开始后台采样。</summary>
        public void Start()
        {
            // Restarting the clock here makes Seconds count from the start of sampling, not from
            // construction.
            _started = DateTime.Now;
            _thread = new Thread(Loop) { IsBackground = true, Name = "lag-diagnose" };
            _thread.Start();
        }

        public DateTime StartedAt { get { return _started; } }

        /// <summary>
        /// Each pass probes the gateway, the public target and DNS one after another, each waiting
        /// up to about 1 s, then sleeps 1 s, so a pass takes from about 1 s to several seconds when
        /// targets time out.
        /// </summary>
        private void Loop()
        {
            var tick = 0;
            while (!_cancel.Token.IsCancellationRequested)
            {
                try
                {
                    if (_gateway.Length > 0)
                    {
                        var gw = PingOnce(_gateway);
                        // Counted before the result is checked, so a timed-out ping still raises
                        // the denominator of the loss rate.
                        _gatewaySent++;
                        if (gw >= 0) lock (_gatewayRtts) _gatewayRtts.Add(gw);
                    }

                    // This public target (LANSNIFFER_INTERNET_PROBE, 223.5.5.5 by default) is pinged
                    // even when no gateway is known, and it is independent of the DNS server being timed.
                    var inet = PingOnce(Environment.GetEnvironmentVariable("LANSNIFFER_INTERNET_PROBE") ?? "223.5.5.5");
                    _internetSent++;
                    if (inet >= 0) lock (_internetRtts) _internetRtts.Add(inet);

                    var dns = DnsOnce();
                    if (dns < 0) Interlocked.Increment(ref _dnsFailures);
                    else lock (_dnsTimes) _dnsTimes.Add(dns);

                    // tick starts at 0, so the NIC is read on the first pass, which sets the
                    // baseline, and then on every fifth pass.
                    if (tick % 5 == 0) SampleNic();
                    tick++;
                }
                catch { /* 采样异常不影响主界面 */ }

                // Dispose cancels this delay; the resulting exception breaks out of the loop at
                // once instead of waiting out the second.
                try { Task.Delay(1000, _cancel.Token).Wait(_cancel.Token); } catch { break; }
            }
        }

        /// <summary>ping 一次，返回毫秒；失败返回 -1。</summary>
        private static double PingOnce(string ip)
        {
            // Any status other than Success, such as a timeout, and any exception become -1, which
            // Loop treats as a lost probe.
            try
            {
                using (var ping = new Ping())
                {
                    // Waits at most 1000 ms for a reply.
                    var reply = ping.Send(ip, 1000);
                    if (reply != null && reply.Status == IPStatus.Success)
                        return reply.RoundtripTime;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>粗测 DNS 解析耗时。</summary>
        private double DnsOnce()
        {
            try
            {
                // The stopwatch starts before the socket is created, so the time includes socket
                // setup and the send as well as the server's answer.
                var sw = Stopwatch.StartNew();
                using (var udp = new UdpClient())
                {
                    // A reply slower than 1 s makes Receive throw, and the outer catch turns that
                    // into -1, a failure.
                    udp.Client.ReceiveTimeout = 1000;
                    var server = new IPEndPoint(IPAddress.Parse(_dns), 53);
                    var query = BuildQuery("www.baidu.com");
                    udp.Send(query, query.Length, server);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    // Takes the first datagram that arrives on the socket.
                    var resp = udp.Receive(ref from);
                    sw.Stop();
                    // 12 bytes is the DNS header size; anything shorter counts as a failure.
                    if (resp.Length < 12) return -1;
                    // The low four bits of the header's fourth byte hold the DNS response code.
                    var rcode = resp[3] & 0x0F;
                    // 0 = NOERROR, 3 = NXDOMAIN —— 这两种都说明解析器在正常工作
                    return (rcode == 0 || rcode == 3) ? sw.Elapsed.TotalMilliseconds : -1;
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Builds the fixed 12-byte header, then the name as length-prefixed ASCII labels, e.g.
        /// "a.bc" becomes 1,'a',2,'bc',0, then the type and class.
        /// </summary>
        private static byte[] BuildQuery(string name)
        {
            var buf = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            foreach (var part in name.Split('.'))
            {
                var b = Encoding.ASCII.GetBytes(part);
                buf.Add((byte)b.Length);
                buf.AddRange(b);
            }
            buf.Add(0);            // 域名结束
            buf.Add(0x00); buf.Add(0x01);  // QTYPE A
            buf.Add(0x00); buf.Add(0x01);  // QCLASS IN
            return buf.ToArray();
        }

        /// <summary>网卡入向/出向错误数（Windows 累计计数器）。</summary>
        private void SampleNic()
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // With a name set, only the matching interface is read; without one, the first
                    // interface enumerated is used, and the break below ends the scan after one
                    // interface either way.
                    if (_nicName.Length > 0 && nic.Name != _nicName) continue;
                    var s = nic.GetIPStatistics();
                    var inErr = s.IncomingPacketsWithErrors;
                    var outErr = s.OutgoingPacketsWithErrors;
                    var inDis = s.IncomingPacketsDiscarded;
                    var outDis = s.OutgoingPacketsDiscarded;

                    // The first successful sample becomes the baseline, so every count starts at 0
                    // and later samples report growth since then.
                    if (_nicInErrorsBase < 0)
                    {
                        _nicInErrorsBase = inErr;
                        _nicOutErrorsBase = outErr;
                        _nicInDiscardsBase = inDis;
                        _nicOutDiscardsBase = outDis;
                    }
                    // 只累积增量（重置计数时设为 0）
                    _nicInErrors = Math.Max(0, inErr - _nicInErrorsBase);
                    _nicOutErrors = Math.Max(0, outErr - _nicOutErrorsBase);
                    _nicInDiscards = Math.Max(0, inDis - _nicInDiscardsBase);
                    _nicOutDiscards = Math.Max(0, outDis - _nicOutDiscardsBase);

                    // Speed is in bits per second, so 1,000,000,000 becomes 1000 Mbps.
                    _linkMbps = nic.Speed > 0 ? nic.Speed / 1000000.0 : 0;
                    break;
                }
            }
            catch { }
        }

        /// <summary>导出当前指标快照。</summary>
        public LagMetrics Snapshot()
        {
            // A new LagMetrics is built on every call; the sample lists are copied under their
            // locks so Average and Max run on data the loop cannot change midway.
            var m = new LagMetrics
            {
                GatewayIp = _gateway,
                DnsServer = _dns,
                NicName = _nicName,
                LinkMbps = _linkMbps,
                Seconds = (DateTime.Now - _started).TotalSeconds,
                BroadcastCount = 0   // 广播统计在 Analyzer 里，下面补
            };

            List<double> gw, inet, dnsTimes;
            lock (_gatewayRtts) gw = new List<double>(_gatewayRtts);
            lock (_internetRtts) inet = new List<double>(_internetRtts);
            lock (_dnsTimes) dnsTimes = new List<double>(_dnsTimes);

            // 网关
            m.GatewaySamples = gw.Count;
            // -1 marks "no samples" for average and max, and the report rules check for it.
            m.GatewayRttAvg = gw.Count > 0 ? gw.Average() : -1;
            m.GatewayRttMax = gw.Count > 0 ? gw.Max() : -1;
            m.GatewayJitter = Jitter(gw);
            // Example: 50 pings sent and 45 RTTs stored give (50 - 45) * 100 / 50 = 10% loss.
            m.GatewayLoss = _gatewaySent > 0 ? ((_gatewaySent - gw.Count) * 100.0 / _gatewaySent) : 0;

            // 公网
            m.InternetSamples = inet.Count;
            m.InternetRttAvg = inet.Count > 0 ? inet.Average() : -1;
            m.InternetRttMax = inet.Count > 0 ? inet.Max() : -1;
            m.InternetJitter = Jitter(inet);
            m.InternetLoss = _internetSent > 0 ? ((_internetSent - inet.Count) * 100.0 / _internetSent) : 0;

            // TCP（抓包推算）
            _analyzer.GetTcpTotals(out m.TcpDataPackets, out m.TcpRetrans, out m.TcpRst);
            // Share of data packets that were retransmissions, e.g. 30 of 1,000 gives 3%; 0 when
            // no data packets were counted.
            m.TcpRetransPct = m.TcpDataPackets > 0 ? m.TcpRetrans * 100.0 / m.TcpDataPackets : 0;

            // DNS
            m.DnsQueries = dnsTimes.Count + _dnsFailures;
            m.DnsFailures = _dnsFailures;
            m.DnsAvgMs = dnsTimes.Count > 0 ? dnsTimes.Average() : -1;
            m.DnsMaxMs = dnsTimes.Count > 0 ? dnsTimes.Max() : -1;
            // Example: 7 timed replies and 3 failures give 10 queries and a 30% failure rate.
            m.DnsFailPct = m.DnsQueries > 0 ? _dnsFailures * 100.0 / m.DnsQueries : 0;

            // 本机带宽
            var stat = _analyzer.Snapshot();
            // The bytes count from the analyzer's StartedAt, so they are divided by its elapsed
            // time. The 1 s floor avoids dividing by zero right after start. Example: 12,500,000
            // bytes over 10 s gives 10 Mbps.
            var secs = Math.Max(1, (DateTime.Now - stat.StartedAt).TotalSeconds);
            m.LocalMbps = (stat.TotalBytes * 8) / 1e6 / secs;

            // 广播
            _analyzer.GetBroadcastStats(out m.BroadcastCount, out m.BroadcastPct);

            // 错误（采样期间的增量）
            m.NicInErrors = _nicInErrors;
            m.NicOutErrors = _nicOutErrors;
            m.NicInDiscards = _nicInDiscards;
            m.NicOutDiscards = _nicOutDiscards;

            return m;
        }

        /// <summary>
        /// Population standard deviation of the RTTs, not the change between consecutive samples;
        /// fewer than two samples give 0. Example: 10, 20, 30 ms have mean 20, squared deviations
        /// summing to 200, 200 / 3 ≈ 66.7, square root ≈ 8.2 ms.
        /// </summary>
        private static double Jitter(List<double> values)
        {
            if (values.Count < 2) return 0;
            var mean = values.Average();
            var sum = values.Sum(v => (v - mean) * (v - mean));
            return Math.Sqrt(sum / values.Count);
        }

        // ------------------------------------------------------------------
        // 规则引擎 —— 将指标转成「分级 + 原因 + 处置建议」
        // ------------------------------------------------------------------

        public LagReport BuildReport()
        {
            // One snapshot feeds every rule, and each rule is checked on its own, so one
            // underlying cause can produce several findings.
            var m = Snapshot();
            var report = new LagReport { Metrics = m, Started = _started, Seconds = m.Seconds };
            var findings = new List<LagFinding>();

            // —— 网卡本身出错（最靠底的物理层问题）——
            var nicErr = m.NicInErrors + m.NicOutErrors + m.NicInDiscards + m.NicOutDiscards;
            // Any growth in the four counters yields a finding; 20 or more in total makes it High.
            if (nicErr > 0)
            {
                findings.Add(new LagFinding
                {
                    Severity = nicErr >= 20 ? Severity.High : Severity.Medium,
                    Title = "网卡收发错误/丢弃计数在增长（物理链路或驱动问题）",
                    Evidence = $"采样期间网卡收错 {m.NicInErrors}、发错 {m.NicOutErrors}、收丢弃 {m.NicInDiscards}、发丢弃 {m.NicOutDiscards}",
                    Suggestion = "更换网线与水晶头，换交换机端口，更新网卡驱动，关闭网卡节能/绿色以太网；无线请靠近 AP 或改 5G 频段。"
                });
            }

            // —— 网关：决定链路是否稳 ——
            if (m.HasGateway && m.GatewaySamples >= 3)
            {
                // The gateway rules need at least three replies; loss of 2% or more is Medium, and
                // 10% or more is High.
                if (m.GatewayLoss >= 2)
                {
                    findings.Add(new LagFinding
                    {
                        Severity = m.GatewayLoss >= 10 ? Severity.High : Severity.Medium,
                        Title = "到网关丢包（局域网内部链路不稳定）",
                        Evidence = $"网关 {m.GatewayIp} 丢包 {m.GatewayLoss:N1}%，平均时延 {m.GatewayRttAvg:N1} ms，最大 {m.GatewayRttMax:N1} ms",
                        Suggestion = "检查本机到交换机的网线/端口、无线信号强度；若是无线，改用 5G 或换信道；确认交换机端口无 CRC 错误。"
                    });
                }
                // Jitter of 30 ms is Medium and 80 ms is High; the high-average check below runs
                // only when jitter stays under 30, so the gateway yields at most one latency
                // finding.
                if (m.GatewayJitter >= 30)
                {
                    findings.Add(new LagFinding
                    {
                        Severity = m.GatewayJitter >= 80 ? Severity.High : Severity.Medium,
                        Title = "到网关时延抖动大（链路质量差，常见于无线或半双工）",
                        Evidence = $"抖动 {m.GatewayJitter:N1} ms，平均 {m.GatewayRttAvg:N1} ms，最大 {m.GatewayRttMax:N1} ms",
                        Suggestion = "优先用有线复测；有线仍抖动则查网线质量、交换机端口与网卡双工设置；无线查信号强度/信道干扰。"
                    });
                }
                else if (m.GatewayRttAvg >= 10)
                {
                    findings.Add(new LagFinding
                    {
                        Severity = Severity.Low,
                        Title = "到网关时延偏高（正常局域网应 <5 ms）",
                        Evidence = $"平均 {m.GatewayRttAvg:N1} ms，最大 {m.GatewayRttMax:N1} ms",
                        Suggestion = "确认是否无线接入；有线接入时检查交换机负载与网卡节能设置。"
                    });
                }
            }

            // —— TCP 重传：网友常口头说的「网速正常但卡」典型表现 ——
            if (m.TcpDataPackets >= 200 && m.TcpRetransPct >= 3)
            {
                // At least 200 data packets are required, so a few retransmissions on light
                // traffic do not trigger it; 3% is Medium, 8% High.
                findings.Add(new LagFinding
                {
                    Severity = m.TcpRetransPct >= 8 ? Severity.High : Severity.Medium,
                    Title = "TCP 重传率偏高（链路丢包/乱序）",
                    Evidence = $"{m.TcpDataPackets:N0} 个数据包中重传 {m.TcpRetrans:N0} 个（{m.TcpRetransPct:N1}%）",
                    Suggestion = "重传高但带宽没跑满时，基本可判定链路质量问题：换网线/端口、查无线信号、更新网卡驱动、确认双工自协商。"
                });
            }

            // —— 本机带宽被自己打满（网盘/下载/视频 挤爆上行）——
            if (m.LinkMbps > 0 && m.LocalMbps > m.LinkMbps * 0.5)
            {
                // Local throughput above half the link speed is High, and above a fifth it is Low;
                // e.g. on a 100 Mbps link 60 Mbps is High and 30 Mbps Low.
                findings.Add(new LagFinding
                {
                    Severity = Severity.High,
                    Title = "本机带宽已接近链路上限（自己把带宽占满了）",
                    Evidence = $"本机 {m.LocalMbps:N1} Mbps，链路 {m.LinkMbps:N0} Mbps（{m.LocalMbps / m.LinkMbps * 100:N0}%）",
                    Suggestion = "看“会话”页的流量排行，关闭网盘同步/备份/视频/P2P；必要时在路由器上做限速。"
                });
            }
            else if (m.LinkMbps > 0 && m.LocalMbps > m.LinkMbps * 0.2)
            {
                findings.Add(new LagFinding
                {
                    Severity = Severity.Low,
                    Title = "本机流量占用较高",
                    Evidence = $"本机 {m.LocalMbps:N1} Mbps，占链路 {m.LocalMbps / m.LinkMbps * 100:N0}%",
                    Suggestion = "确认是否在备份/下载；若不是，检查是否有异常进程（“主机”页风险标签）。"
                });
            }

            // —— DNS ——
            if (m.DnsQueries >= 3)
            {
                // DnsAvgMs is -1 when every query failed, so that case is caught by the 100%
                // failure rate rather than by the average.
                if (m.DnsFailPct >= 20 || m.DnsAvgMs >= 120)
                {
                    findings.Add(new LagFinding
                    {
                        Severity = m.DnsFailPct >= 50 || m.DnsAvgMs >= 300 ? Severity.High : Severity.Medium,
                        Title = "DNS 解析慢或失败（表现为“打开网页卡一下”）",
                        Evidence = $"平均 {m.DnsAvgMs:N1} ms，最大 {m.DnsMaxMs:N1} ms，失败 {m.DnsFailures}/{m.DnsQueries}（{m.DnsFailPct:N0}%）",
                        Suggestion = "把 DNS 改为 223.5.5.5 / 114.114.114.114 再测；若内网有 DNS 服务器，检查其负载与转发配置。"
                    });
                }
            }

            // —— 公网 ——
            if (m.InternetSamples >= 3 && m.InternetRttAvg > 0)
            {
                // Without gateway samples the average is -1, so the comparison uses 1 ms instead;
                // e.g. 150 ms public against 20 ms gateway exceeds 20 + 100 and gives the Low
                // finding.
                var gwAvg = m.GatewayRttAvg > 0 ? m.GatewayRttAvg : 1;
                // Jitter above 60 ms or loss of 5% or more takes precedence over the plain latency
                // comparison below.
                if (m.InternetJitter > 60 || m.InternetLoss >= 5)
                {
                    findings.Add(new LagFinding
                    {
                        Severity = Severity.Medium,
                        Title = "到公网时延抖动/丢包明显（出口或运营商问题）",
                        Evidence = $"公网平均 {m.InternetRttAvg:N1} ms，最大 {m.InternetRttMax:N1} ms，抖动 {m.InternetJitter:N1} ms，丢包 {m.InternetLoss:N1}%",
                        Suggestion = "对比网关指标：网关正常而公网异常时，问题在出口带宽/路由器负载/运营商线路，可联系运营商或换出口测试。"
                    });
                }
                else if (m.InternetRttAvg > gwAvg + 100)
                {
                    findings.Add(new LagFinding
                    {
                        Severity = Severity.Low,
                        Title = "公网时延偏高",
                        Evidence = $"公网平均 {m.InternetRttAvg:N1} ms，网关平均 {m.GatewayRttAvg:N1} ms",
                        Suggestion = "属正常范围波动时可忽略；持续偏高请检查出口带宽占用与运营商线路质量。"
                    });
                }
            }

            // —— 广播风暴 ——
            if (m.BroadcastCount >= 100 && m.BroadcastPct >= 20)
            {
                // Needs both at least 100 broadcasts and a share of 20% or more; 40% or more is
                // High.
                findings.Add(new LagFinding
                {
                    Severity = m.BroadcastPct >= 40 ? Severity.High : Severity.Medium,
                    Title = "广播/组播报文占比过高（可能环路或 ARP 泛洪）",
                    Evidence = $"最近 10 秒广播 {m.BroadcastCount} 个，占比约 {m.BroadcastPct:N0}%",
                    Suggestion = "检查交换机是否成环、是否有网卡故障或 ARP 欺骗；开启广播风暴抑制与 IGMP Snooping。"
                });
            }

            // Sorted by the numeric Severity value, highest first; OrderByDescending is stable, so
            // equal severities keep the order in which the rules ran.
            findings = findings.OrderByDescending(f => f.Severity).ToList();
            report.Findings = findings;
            return report;
        }

        public void Dispose()
        {
            // Cancellation ends the loop at its next check or delay; the join waits at most 1.2 s
            // and does not report whether the thread finished.
            try { _cancel.Cancel(); _thread?.Join(1200); }
            catch { }
            _cancel.Dispose();
        }
    }
}
