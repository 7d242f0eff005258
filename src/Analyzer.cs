using System;
using System.Collections.Generic;
using System.Linq;

namespace LanSniffer {
    /// <summary>
    /// 核心分析引擎。依据包头特征（端口扫描、SYN/ICMP 洪、广播风暴、带宽异常、ARP/DHCP 变化）
    /// 和应用层明文凭据（HTTP Basic / 表单口令 / FTP PASS，命中才报）做判定。
    /// 滑动窗口队列按时间裁剪。
    /// </summary>
    public sealed class Analyzer {
        public DateTime StartedAt { get; private set; } = DateTime.Now;
        readonly object _sync = new object();
        readonly HashSet<string> _localIps;

        readonly Dictionary<string, HostStat> _hosts = new Dictionary<string, HostStat>(StringComparer.Ordinal);
        readonly Dictionary<string, Conversation> _conversations = new Dictionary<string, Conversation>(StringComparer.Ordinal);
        readonly Dictionary<string, Anomaly> _anomalies = new Dictionary<string, Anomaly>(StringComparer.Ordinal);
        readonly Dictionary<Proto, long> _protoPackets = new Dictionary<Proto, long>();
        readonly Dictionary<Proto, long> _protoBytes = new Dictionary<Proto, long>();
        readonly Dictionary<int, long> _portHits = new Dictionary<int, long>();
        readonly Dictionary<string, long> _talkerBytes = new Dictionary<string, long>(StringComparer.Ordinal);
        readonly Dictionary<string, SrcState> _states = new Dictionary<string, SrcState>(StringComparer.Ordinal);
        readonly Dictionary<string, TcpQuality> _tcpFlows = new Dictionary<string, TcpQuality>(StringComparer.Ordinal);
        /// <summary>
        /// Holds sni:, http:, dns: and ping-large: entries, plus dhcp: entries that TrackDhcp uses
        /// for its own tracking.
        /// </summary>
        readonly HashSet<string> _sights = new HashSet<string>(StringComparer.Ordinal);

        sealed class TcpQuality {
            public DateTime? SynTime;
            public int Syn, SynAck, Rst, Fin;
            public int DataPackets, Retrans, DupAck;
            public int ReportedAt;
            /// <summary>
            /// A value of -1 means no RTT has been measured yet.
            /// </summary>
            public double RttMs = -1;
            public uint LastAck;
            public bool HasAck;
            public HashSet<uint> ForwardSeqs = new HashSet<uint>();
            public HashSet<uint> BackwardSeqs = new HashSet<uint>();
            public DateTime LastSeen = DateTime.Now;
        }

        // ARP/IP 绑定监控
        readonly Dictionary<string, string> _ipMacBindings = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys ignore letter case, so MAC strings that differ only in case share one IP set.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> _macToIps =
            new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        // 时间序列
        readonly List<TimePoint> _timeline = new List<TimePoint>();

        // 广播/组播统计（10 秒窗口）
        readonly Queue<DateTime> _broadcastWindow = new Queue<DateTime>();
        readonly Queue<DateTime> _packetTimes = new Queue<DateTime>();
        DateTime _windowStart = DateTime.Now;
        long _windowPackets, _windowBytes;
        double _pps, _bps;
        long _totalPackets, _totalBytes;

        // 源端行为跟踪：队列只保留最近窗口内的样本，做阈值统计
        sealed class SrcState {
            public Queue<PortAttempt> Tcp = new Queue<PortAttempt>();
            public Queue<DateTime> Syn = new Queue<DateTime>();
            public Queue<DateTime> Rst = new Queue<DateTime>();
            public Queue<DateTime> Icmp = new Queue<DateTime>();
            public Queue<IcmpTarget> IcmpDst = new Queue<IcmpTarget>();
            public Queue<DateTime> Dns = new Queue<DateTime>();
            public Queue<DnsResultSample> DnsResult = new Queue<DnsResultSample>();
            public Queue<FlowSample> Flow = new Queue<FlowSample>();
            public DateTime LastEval = DateTime.MinValue;
        }
        sealed class PortAttempt { public DateTime Time; public int Port; public bool Syn; public string Dst = ""; }
        sealed class IcmpTarget { public DateTime Time; public string Dst = ""; }
        sealed class DnsResultSample { public DateTime Time; public bool Fail; }
        sealed class FlowSample { public DateTime Time; public int Bytes; }

        readonly string _gateway;

        public Analyzer(IEnumerable<string> localIps, string gateway = "") {
            _localIps = new HashSet<string>(localIps, StringComparer.Ordinal);
            _gateway = gateway;
        }

        public long TotalPackets { get { lock (_sync) return _totalPackets; } }
        public long TotalBytes { get { lock (_sync) return _totalBytes; } }

        /// <summary>
        /// The IP/MAC bindings and the MAC-to-IP sets are not cleared, so they carry across a
        /// Reset.
        /// </summary>
        public void Reset() {
            lock (_sync) {
                _hosts.Clear(); _conversations.Clear(); _anomalies.Clear();
                _protoPackets.Clear(); _protoBytes.Clear(); _portHits.Clear(); _talkerBytes.Clear();
                _states.Clear(); _tcpFlows.Clear(); _sights.Clear(); _timeline.Clear(); _broadcastWindow.Clear();
                _packetTimes.Clear();
                _totalPackets = 0; _totalBytes = 0; _windowPackets = 0; _windowBytes = 0;
                StartedAt = DateTime.Now; _pps = 0; _bps = 0; _windowStart = DateTime.Now;
            }
        }

        #region 逐包处理

        public void Ingest(PacketRecord packet) {
            lock (_sync) {
                _totalPackets++; _totalBytes += packet.Length;
                _windowPackets++; _windowBytes += packet.Length;
                CountProtocol(packet);
                TrackPort(packet);
                TrackArp(packet);
                TrackDhcp(packet);
                var src = TouchHost(packet.SrcIp, packet.Time);
                var dst = TouchHost(packet.DstIp, packet.Time);
                if (src != null) {
                    // Keeps the smallest non-zero TTL seen from this source. A TTL of 0 is
                    // ignored.
                    if (packet.Ttl > 0 && packet.Ttl < src.MinTtl) src.MinTtl = packet.Ttl;
                    if (src.HostName.Length == 0 && packet.HostName.Length > 0) src.HostName = packet.HostName;
                    if (packet.Proto == Proto.Tcp &&
                        packet.Flags.IndexOf("SYN", StringComparison.Ordinal) >= 0 &&
                        packet.Flags.IndexOf("ACK", StringComparison.Ordinal) >= 0) {
                        // The sender of a SYN-ACK answered a handshake on its source port, so that
                        // port is recorded as open on the sender.
                        src.OpenPorts.Add(packet.SrcPort);
                    }
                }
                if (src != null) { src.Bytes += packet.Length; if (_localIps.Contains(packet.SrcIp)) src.Sent += packet.Length; }
                if (dst != null) { dst.Bytes += packet.Length; if (_localIps.Contains(packet.DstIp)) dst.Recv += packet.Length; }
                TrackConversation(packet);
                TrackTcpQuality(packet);
                TrackSights(packet);
                if (packet.Broadcast) _broadcastWindow.Enqueue(packet.Time);
                TrimBroadcast(packet.Time);
                _packetTimes.Enqueue(packet.Time);
                while (_packetTimes.Count > 0 && (packet.Time - _packetTimes.Peek()).TotalSeconds > 10) _packetTimes.Dequeue();
                var state = State(packet.SrcIp);
                var now = packet.Time;
                switch (packet.Proto) {
                    case Proto.Tcp:
                        state.Tcp.Enqueue(new PortAttempt { Time = now, Port = packet.DstPort, Dst = packet.DstIp, Syn = packet.IsSyn });
                        if (packet.IsSyn) { state.Syn.Enqueue(now); if (src != null) src.SynCount++; }
                        if (packet.IsRst) { state.Rst.Enqueue(now); if (src != null) src.RstCount++; }
                        break;
                    case Proto.Icmp:
                        state.Icmp.Enqueue(now); state.IcmpDst.Enqueue(new IcmpTarget { Time = now, Dst = packet.DstIp });
                        if (src != null) src.IcmpCount++;
                        break;
                    case Proto.Udp:
                        if (packet.DnsPort) {
                            // Queries count for the host that asks; an answer and its NXDOMAIN count
                            // for the host it is sent to, not for the resolver that sends it.
                            if (!packet.DnsIsResponse) { state.Dns.Enqueue(now); if (src != null) src.DnsCount++; }
                            else {
                                var asker = State(packet.DstIp);
                                asker.DnsResult.Enqueue(new DnsResultSample { Time = now, Fail = packet.DnsRcode == 3 });
                                TrimQueue(asker.DnsResult, now, 60, t => t.Time);
                                if (dst != null && packet.DnsRcode == 3) dst.DnsFailCount++;
                            }
                        }
                        break;
                }
                state.Flow.Enqueue(new FlowSample { Time = now, Bytes = packet.Length });
                // Only sources that got a host entry are counted as talkers.
                if (src != null && packet.Length > 0) AddTo(_talkerBytes, packet.SrcIp, packet.Length);
                // Window rules run at most once every 250 ms per source, timed by packet time
                // rather than wall clock. LastEval starts at MinValue, so a source's first packet
                // is always evaluated. The queues are trimmed only inside EvaluateWindows, so they
                // grow in between.
                if ((now - state.LastEval).TotalMilliseconds >= 250) { state.LastEval = now; EvaluateWindows(packet.SrcIp, src, state, now); }
                EvaluatePacketRules(packet, src);
            }
        }

        static void AddTo(Dictionary<string, long> map, string key, long value) {
            map.TryGetValue(key, out var current);
            map[key] = current + value;
        }

        static void AddTo(Dictionary<int, long> map, int key, long value) {
            map.TryGetValue(key, out var current);
            map[key] = current + value;
        }

        static void AddTo(Dictionary<Proto, long> map, Proto key, long value) {
            map.TryGetValue(key, out var current);
            map[key] = current + value;
        }

        void CountProtocol(PacketRecord packet) {
            AddTo(_protoPackets, packet.Proto, 1);
            AddTo(_protoBytes, packet.Proto, packet.Length);
        }

        void TrackPort(PacketRecord packet) {
            if (packet.DstPort > 0 && (packet.Proto == Proto.Tcp || packet.Proto == Proto.Udp)) AddTo(_portHits, packet.DstPort, 1);
        }

        void TrackArp(PacketRecord packet) {
            if (packet.Proto != Proto.Arp || string.IsNullOrEmpty(packet.SrcMac)) return;
            ObserveBinding(packet.SrcIp, packet.SrcMac, packet.Time);
        }

        /// <summary>登记 IP/MAC 绑定；变化时产出高风险告警。</summary>
        public void ObserveBinding(string ip, string mac, DateTime time) {
            lock (_sync) {
                if (string.IsNullOrEmpty(ip) || ip == "0.0.0.0" || string.IsNullOrEmpty(mac) || mac == "00-00-00-00-00-00") return;
                if (_ipMacBindings.TryGetValue(ip, out var oldMac) && oldMac != mac) {
                    Add("arp-change", Severity.High, ip,
                        "IP/MAC 绑定发生变化，疑似 ARP 欺骗或 IP 冲突",
                        $"主机 {ip} 的 MAC 从 {oldMac} 变为 {mac}。同一 IP 被两台设备使用，或有人在伪造 ARP 应答（中间人攻击的典型表现）。",
                        "确认该 IP 是否刚更换网卡；否则在核心交换机上查 MAC 地址表定位端口，对网关做静态 ARP 绑定，并检查是否存在 ARP 欺骗病毒。",
                        $"{time:HH:mm:ss} {ip}: {oldMac} → {mac}");
                    if (_hosts.TryGetValue(ip, out var host)) {
                        // Risk increments are capped at 100 here and in the other rules.
                        host.Risk = Math.Min(100, host.Risk + 25);
                        host.Note($"MAC 变化：{oldMac} → {mac}");
                    }
                }
                _ipMacBindings[ip] = mac;
                if (!_macToIps.TryGetValue(mac, out var ipSet)) { ipSet = new HashSet<string>(StringComparer.Ordinal); _macToIps[mac] = ipSet; }
                ipSet.Add(ip);
                // Uses == rather than >=, so the alert fires once, when a MAC's set reaches its
                // fourth IP. The set only grows, so a fifth IP does not fire it again.
                if (ipSet.Count == 4) {
                    Add("mac-multi-ip", Severity.Medium, mac,
                        "同一 MAC 声称多个 IP，疑似 ARP 泛洪/扫描",
                        $"MAC {mac} 先后对应 {ipSet.Count} 个 IP：{string.Join(", ", ipSet.Take(6))}。",
                        "在交换机上确认该端口是否为正常设备；异常时断开该端口并查杀 ARP 欺骗类病毒。",
                        string.Join(" ", ipSet.Take(6)));
                }
            }
        }

        /// <summary>主机发现：把扫描到的地址登记进主机表。</summary>
        public void RegisterHost(string ip, string mac) {
            var now = DateTime.Now;
            // The binding is recorded before the host is created, so TouchHost can fill in Mac and
            // Vendor from it right away.
            ObserveBinding(ip, mac, now);
            lock (_sync) {
                TouchHost(ip, now);
            }
        }

        /// <summary>主机发现队列过来时喂进来，异常变化同样会产出高风险告警。</summary>
        public void ReportChange(ArpBindingChange change) {
            ObserveBinding(change.Ip, change.NewMac, change.Time);
        }

        void TrackDhcp(PacketRecord packet) {
            if (packet.DhcpServer.Length == 0) return;
            // Each DHCP server address is recorded once in _sights, with no 400-entry cap. The
            // alert fires only when the second distinct server appears, and a third does not fire
            // it again. Subject servers[0] is whichever entry the set enumerates first.
            if (_sights.Contains("dhcp:" + packet.DhcpServer)) return;
            _sights.Add("dhcp:" + packet.DhcpServer);
            var servers = _sights.Where(s => s.StartsWith("dhcp:", StringComparison.Ordinal)).Select(s => s.Substring(5)).ToList();
            if (servers.Count == 2) {
                Add("rogue-dhcp", Severity.High, servers[0],
                    "检测到多个 DHCP 服务器，可能存在私接路由/流氓 DHCP",
                    $"局域网内同时出现 DHCP 服务器：{string.Join("、", servers)}。多余的那个通常是私接路由器，会把网关指向错误地址，导致大面积断网。",
                    "定位私接路由所在端口并拆除，或在核心交换机上启用 DHCP Snooping 只信任上联口。",
                    string.Join("、", servers));
            }
        }

        void TrackSights(PacketRecord packet) {
            // The 400-entry cap is checked before each add and covers every prefix, including
            // dhcp: entries added elsewhere. DNS names of 80 characters or more are never stored.
            if (packet.Sni.Length > 0 && _sights.Count < 400) _sights.Add("sni:" + packet.Sni);
            if (packet.HttpHost.Length > 0 && _sights.Count < 400) _sights.Add("http:" + packet.HttpHost);
            if (packet.DnsName.Length > 0 && packet.DnsName.Length < 80 && _sights.Count < 400) _sights.Add("dns:" + packet.DnsName);
            if (packet.Proto == Proto.Icmp && packet.IcmpType == 8 && packet.Length >= 1400 && _sights.Count < 400) {
                _sights.Add($"ping-large:{packet.SrcIp}->{packet.DstIp}:{packet.Length}");
            }
        }

        string LookupBinding(string ip) {
            return _ipMacBindings.TryGetValue(ip, out var mac) ? mac : "";
        }


        HostStat TouchHost(string ip, DateTime time) {
            if (string.IsNullOrEmpty(ip) || ip == "0.0.0.0") return null;
            if (!_hosts.TryGetValue(ip, out var host)) {
                host = new HostStat {
                    Ip = ip, FirstSeen = time, LastSeen = time,
                    IsLocal = _localIps.Contains(ip),
                    IsGateway = _gateway.Length > 0 && ip == _gateway,
                    Mac = LookupBinding(ip)
                };
                host.Vendor = ArpTable.Vendor(host.Mac);
                _hosts[ip] = host;
            }
            host.LastSeen = time;
            host.Packets++;
            // Fills in the MAC later once a binding becomes known, because hosts seen before any
            // ARP start with an empty MAC.
            if (host.Mac.Length == 0 && _ipMacBindings.TryGetValue(ip, out var mac)) { host.Mac = mac; host.Vendor = ArpTable.Vendor(mac); }
            return host;
        }

        void TrackConversation(PacketRecord packet) {
            // Orders the endpoints so that A→B and B→A packets share one conversation entry, by
            // the same rule as TrackTcpQuality (the smaller port breaks a tie of equal IPs).
            // ABytes grows only when the sender is A. Snapshot looks up the TCP quality entry by
            // this exact key, so changing the format here or in TrackTcpQuality loses the RTT,
            // retransmission and state columns.
            bool forward = string.CompareOrdinal(packet.SrcIp, packet.DstIp) < 0 ||
                           (string.CompareOrdinal(packet.SrcIp, packet.DstIp) == 0 && packet.SrcPort <= packet.DstPort);
            var a = forward ? packet.SrcIp : packet.DstIp;
            var b = forward ? packet.DstIp : packet.SrcIp;
            int ap = forward ? packet.SrcPort : packet.DstPort;
            int bp = forward ? packet.DstPort : packet.SrcPort;
            var key = a + ":" + ap + "-" + b + ":" + bp + "/" + packet.Proto;
            if (!_conversations.TryGetValue(key, out var conv)) {
                conv = new Conversation { Key = key, A = a, B = b, APort = ap, BPort = bp, Proto = packet.Proto, First = packet.Time, Service = ServiceName(ap, bp, packet.Proto) };
                _conversations[key] = conv;
            }
            conv.Packets++;
            conv.Last = packet.Time;
            if (forward) conv.ABytes += packet.Length; else conv.BBytes += packet.Length;
            if (_hosts.TryGetValue(packet.SrcIp, out var src)) { src.Ports.Add(packet.SrcPort); if (src.Peers.Count < 64) src.Peers.Add(packet.DstIp); }
            if (_hosts.TryGetValue(packet.DstIp, out var dst)) { dst.Ports.Add(packet.DstPort); if (dst.Peers.Count < 64) dst.Peers.Add(packet.SrcIp); }
        }

        /// <summary>
        /// TCP 会话质量指纹：统计握手、重置、关闭、重传与重复 ACK，并测量握手 RTT，
        /// 用来判断哪条链路在重传、哪条会话被重置。信号全部取自包头字段。
        /// </summary>
        void TrackTcpQuality(PacketRecord packet) {
            if (packet.Proto != Proto.Tcp) return;
            // Both directions of a TCP session must map to one key, so the endpoint with the
            // ordinally smaller IP goes first, and the smaller port breaks the tie when both IPs
            // are equal. Snapshot looks these entries up by the conversation key, so this key
            // format has to stay identical to the one TrackConversation builds.
            bool forward = string.CompareOrdinal(packet.SrcIp, packet.DstIp) < 0 ||
                           (string.CompareOrdinal(packet.SrcIp, packet.DstIp) == 0 && packet.SrcPort <= packet.DstPort);
            var a = forward ? packet.SrcIp : packet.DstIp;
            var b = forward ? packet.DstIp : packet.SrcIp;
            int ap = forward ? packet.SrcPort : packet.DstPort;
            int bp = forward ? packet.DstPort : packet.SrcPort;
            var key = a + ":" + ap + "-" + b + ":" + bp + "/Tcp";
            if (!_tcpFlows.TryGetValue(key, out var quality)) {
                quality = new TcpQuality();
                _tcpFlows[key] = quality;
            }
            quality.LastSeen = packet.Time;
            bool syn = packet.Flags.IndexOf("SYN", StringComparison.Ordinal) >= 0;
            bool ack = packet.Flags.IndexOf("ACK", StringComparison.Ordinal) >= 0;
            bool fin = packet.Flags.IndexOf("FIN", StringComparison.Ordinal) >= 0;
            if (syn && ack) {
                quality.SynAck++;
                // RTT is measured only once: the first SYN-ACK after the first recorded SYN. A
                // retransmitted SYN does not move SynTime. Example: SYN at 10.000 s and SYN-ACK at
                // 10.035 s give 35 ms. Math.Max clamps a SYN-ACK timestamped before the SYN to 0.
                if (quality.RttMs < 0 && quality.SynTime.HasValue) {
                    quality.RttMs = Math.Max(0, (packet.Time - quality.SynTime.Value).TotalMilliseconds);
                }
            } else if (syn) {
                quality.Syn++;
                if (!quality.SynTime.HasValue) quality.SynTime = packet.Time;
            }
            if (packet.IsRst) quality.Rst++;
            if (fin) quality.Fin++;
            if (packet.PayloadLength > 0) {
                quality.DataPackets++;
                // 重传：同方向上出现过的序号再次出现。集合有上限，超过则清空续算。
                var seqs = forward ? quality.ForwardSeqs : quality.BackwardSeqs;
                // Caps memory per direction. After the clear, sequence numbers seen before it are
                // no longer recognised, so a retransmission that straddles the clear is not
                // counted.
                if (seqs.Count > 4096) seqs.Clear();
                if (!seqs.Add(packet.Seq)) quality.Retrans++;
            } else if (ack && !syn && !fin && packet.Length <= 60) {
                if (quality.HasAck && quality.LastAck == packet.AckNo) quality.DupAck++;
                quality.LastAck = packet.AckNo;
                quality.HasAck = true;
            }
            // 重传超过 3% 视为链路有问题（几个包很正常，持续 3% 才是信号）。
            if (quality.DataPackets >= 100) {
                // The rate is first checked at 100 data packets and then again only after each
                // further 2000, for example at 100, 2100 and 4100. Between checks a flow cannot
                // raise or refresh the alert.
                if (quality.ReportedAt == 0 || quality.DataPackets - quality.ReportedAt >= 2000) {
                    quality.ReportedAt = quality.DataPackets;
                    // Example: 5 retransmissions in 100 data packets give 5.0%, which is Low. From
                    // 8% upward it is Medium, and below 3% nothing is reported.
                    double rate = quality.Retrans * 100.0 / quality.DataPackets;
                    if (rate >= 3) {
                        Add("tcp-retrans", rate >= 8 ? Severity.Medium : Severity.Low,
                            a + ":" + ap + " ⇄ " + b + ":" + bp,
                            "TCP 重传率偏高（链路质量差）",
                            $"{a} 与 {b} 的 TCP 会话重传 {quality.Retrans} 次 / {quality.DataPackets} 个数据包（{rate:N1}%），常见于网线/水晶头接触不良、网卡驱动问题、交换机端口错误或无线信号弱。",
                            "更换网线与水晶头、检查交换机端口 CRC 错误计数、更新网卡驱动；无线环境请靠近 AP 测试。",
                            $"{packet.Time:HH:mm:ss} 重传率 {rate:N1}%");
                    }
                }
            }
        }

        static string ServiceName(int aPort, int bPort, Proto proto) {
            int p = Math.Min(aPort, bPort);
            switch (p) {
                case 80: case 8080: case 8000: case 8888: return "HTTP";
                case 443: return "HTTPS";
                case 22: return "SSH";
                case 21: return "FTP";
                case 23: return "Telnet";
                case 25: return "SMTP";
                case 110: return "POP3";
                case 143: return "IMAP";
                case 53: return "DNS";
                case 67: case 68: return "DHCP";
                case 123: return "NTP";
                case 135: return "RPC";
                case 139: case 445: return "SMB";
                case 1433: return "MSSQL";
                case 3306: return "MySQL";
                case 3389: return "RDP";
                case 5432: return "PostgreSQL";
                case 6379: return "Redis";
                case 27017: return "MongoDB";
                case 5900: return "VNC";
                default: return proto == Proto.Arp ? "ARP" : "";
            }
        }

        void TrimBroadcast(DateTime now) {
            while (_broadcastWindow.Count > 0 && (now - _broadcastWindow.Peek()).TotalSeconds > 10) _broadcastWindow.Dequeue();
        }

        SrcState State(string ip) {
            if (!_states.TryGetValue(ip, out var s)) { s = new SrcState(); _states[ip] = s; }
            return s;
        }

        #endregion

        #region 滑动窗口行为判定

        /// <summary>
        /// Assumes the queue is in time order. An older sample behind a newer one stays until
        /// everything ahead of it has expired.
        /// </summary>
        static void TrimQueue<T>(Queue<T> queue, DateTime now, double seconds, Func<T, DateTime> selector) {
            while (queue.Count > 0 && (now - selector(queue.Peek())).TotalSeconds > seconds) queue.Dequeue();
        }

        void EvaluateWindows(string ip, HostStat host, SrcState state, DateTime now) {
            TrimQueue(state.Tcp, now, 60, t => t.Time);
            TrimQueue(state.Syn, now, 10, t => t);
            TrimQueue(state.Rst, now, 10, t => t);
            TrimQueue(state.Icmp, now, 10, t => t);
            TrimQueue(state.IcmpDst, now, 30, t => t.Time);
            TrimQueue(state.Dns, now, 60, t => t);
            TrimQueue(state.DnsResult, now, 60, t => t.Time);
            TrimQueue(state.Flow, now, 10, t => t.Time);

            // ① 端口扫描：1 分钟内对同一目标发起大量不同端口的 TCP 连接
            if (state.Tcp.Count >= 20) {
                var ports = new HashSet<int>(); var targets = new HashSet<string>(StringComparer.Ordinal);
                // Only SYN attempts add ports and targets, although the pre-check above counts
                // every TCP packet. targets.Count == 1 means the alert fires only when every SYN
                // in the last 60 s went to a single target.
                foreach (var attempt in state.Tcp) { if (!attempt.Syn) continue; ports.Add(attempt.Port); targets.Add(attempt.Dst); }
                if (targets.Count == 1 && ports.Count >= 20) {
                    var target = targets.First();
                    var sev = ports.Count >= 60 ? Severity.High : Severity.Medium;
                    Add("port-scan", sev, ip + "->" + target, "端口扫描行为",
                        $"{ip} 在 1 分钟内对 {target} 的 {ports.Count} 个不同端口发起 TCP SYN，符合端口扫描特征（可能来自扫描工具或受控主机）。",
                        "确认是否为管理员在巡检；若非，检查该主机是否中毒或被入侵，必要时隔离。",
                        $"{now:HH:mm:ss} 目标端口：{string.Join(",", ports.OrderBy(p => p).Take(15))}…");
                    if (host != null) { host.Risk = Math.Min(100, host.Risk + 20); host.Note("端口扫描"); }
                }
            }
            // ② SYN 洪：10 秒内大量 SYN
            if (state.Syn.Count >= 150) {
                var sev = state.Syn.Count >= 500 ? Severity.High : Severity.Medium;
                Add("syn-flood", sev, ip, "大量 SYN 连接（SYN 洪水/连接数异常）",
                    $"{ip} 在 10 秒内发起 {state.Syn.Count} 个 TCP SYN。可能是 SYN 洪水攻击，也可能是 P2P/扫描工具导致的连接数暴涨。",
                    "查看该主机进程与连接数；若为攻击源，断开网络并杀毒；若为服务器被攻击，启用 SYN Cookie/防火墙限速。",
                    $"{now:HH:mm:ss} SYN {state.Syn.Count} 个/10 秒");
                if (host != null) host.Risk = Math.Min(100, host.Risk + 15);
            }
            // ③ RST 洪
            if (state.Rst.Count >= 80) {
                Add("rst-flood", Severity.Medium, ip, "大量 TCP RST 重置",
                    $"{ip} 在 10 秒内发送 {state.Rst.Count} 个 RST。常见于端口扫描被拒绝、连接被防火墙重置或网卡驱动异常。",
                    "结合端口扫描结论判断；若伴随扫描，优先处理扫描源。",
                    $"{now:HH:mm:ss} RST {state.Rst.Count} 个/10 秒");
            }
            // ④ ICMP 洪
            if (state.Icmp.Count >= 60) {
                Add("icmp-flood", Severity.Medium, ip, "ICMP 请求过多",
                    $"{ip} 在 10 秒内发出 {state.Icmp.Count} 个 ICMP 报文，可能是 Ping 洪水或网络环路。",
                    "确认是否有人做连通性测试；异常时排查该主机与交换机环路。",
                    $"{now:HH:mm:ss} ICMP {state.Icmp.Count} 个/10 秒");
            }
            // ⑤ Ping 扫描：30 秒内向大量不同 IP 发 ICMP
            if (state.IcmpDst.Count >= 15) {
                int distinct = state.IcmpDst.Select(t => t.Dst).Distinct().Count();
                if (distinct >= 15) {
                    Add("ping-sweep", Severity.Medium, ip, "Ping 扫描（主机存活探测）",
                        $"{ip} 在 30 秒内向 {distinct} 个不同 IP 发送 ICMP，属于网段存活扫描。",
                        "确认是否为资产管理/巡检扫描；若来源不明，核查该主机是否被入侵。",
                        $"{now:HH:mm:ss} 探测 {distinct} 个地址");
                }
            }
            // ⑥ DNS 高频
            if (state.Dns.Count >= 200) {
                Add("dns-flood", Severity.Medium, ip, "DNS 查询频率异常",
                    $"{ip} 在 1 分钟内发出 {state.Dns.Count} 个 DNS 查询，远超正常上网行为，可能是 DNS 隧道或恶意程序域名爆破。",
                    "查看其查询的域名，若为大量随机长域名，基本可判定 DNS 隧道；隔离主机并检查。",
                    $"{now:HH:mm:ss} 查询 {state.Dns.Count} 次/分钟");
            }
            // ⑦ DNS 失败率异常（NXDOMAIN 大量出现）
            if (state.DnsResult.Count >= 15) {
                // All three conditions must hold: at least 15 samples, at least 15 failures, and a
                // failure share of at least 50%. Example: 20 samples with 15 NXDOMAIN give 75%,
                // which fires, while 40 samples with 15 failures give 37.5%, which does not.
                int fails = state.DnsResult.Count(x => x.Fail);
                double ratio = (double)fails / state.DnsResult.Count;
                if (fails >= 15 && ratio >= 0.5) {
                    Add("dns-nxdomain", Severity.Medium, ip, "大量 DNS 解析失败（NXDOMAIN）",
                        $"{ip} 最近的 {state.DnsResult.Count} 个 DNS 应答中有 {fails} 个 NXDOMAIN（{ratio:P0}）。可能是域名被墙、DNS 配置错误，或恶意程序在随机域名爆破（DGA）。",
                        "检查该主机的 DNS 设置与近期安装的软件；若为 DGA 特征，按病毒处置。",
                        $"{now:HH:mm:ss} 失败率 {ratio:P0}");
                }
            }
            // ⑧ 流量异常（该主机自身在 10 秒内产生大量出向字节）
            long bytesOut = state.Flow.Sum(x => (long)x.Bytes);
            if (bytesOut >= 20L * 1024 * 1024) { // 10 秒内 20 MB ≈ 16.8 Mbps
                // 80 MB in 10 s is about 67 Mbps and becomes Medium. The sum covers every
                // protocol, since Flow gets a sample for each packet from this source.
                var sev = bytesOut >= 80L * 1024 * 1024 ? Severity.Medium : Severity.Low;
                Add("bandwidth", sev, ip, "主机出方向流量异常",
                    $"{ip} 在 10 秒内发出 {bytesOut / 1024.0 / 1024.0:N1} MB（约 {bytesOut * 8 / 10 / 1e6:N1} Mbps），可能在大流量下载/上传或中了挖矿/木马。",
                    "确认是否为正常业务（备份、下载、视频）；否则查进程与连接目标。",
                    $"{now:HH:mm:ss} {bytesOut / 1024.0 / 1024.0:N1} MB/10 秒");
                if (host != null) host.Risk = Math.Min(100, host.Risk + 10);
            }
            // ⑨ 广播风暴：全网最近 10 秒广播报文占比过高
            int broadcasts = _broadcastWindow.Count;
            if (broadcasts >= 50) {
                // The denominator is every packet of the last 10 s, kept in _packetTimes in packet
                // time like _broadcastWindow, as GetBroadcastStats uses. Example: 60 broadcasts
                // among 200 packets give 60/200 = 0.30, which is Medium, and 0.4 or more is High.
                double ratio = broadcasts / Math.Max(1.0, _packetTimes.Count);
                if (ratio >= 0.25) {
                    Add("broadcast-storm", ratio >= 0.4 ? Severity.High : Severity.Medium, "全网", "广播/组播报文比例过高",
                        $"最近 10 秒广播与组播报文占比约 {ratio:P0}（{broadcasts} 个），可能由网卡故障、环路、ARP 泛洪或大量 P2P 发现协议引起。",
                        "检查交换机环路与端口流量，抓包定位广播源 MAC，排查中毒主机。",
                        $"{now:HH:mm:ss} 广播 {broadcasts} 个");
                }
            }
        }

        #endregion

        #region 单包规则

        void EvaluatePacketRules(PacketRecord packet, HostStat src) {
            // 应用层明文凭据：命中才报，不做其他解析
            if (packet.HttpBasic || packet.HttpPassword || packet.FtpPassword) {
                var kind = packet.HttpBasic ? "HTTP Basic 认证" : packet.HttpPassword ? "HTTP 表单口令" : "FTP 明文密码";
                Add("cleartext-cred", Severity.High, packet.SrcIp + "->" + packet.DstIp, "明文传输登录凭据（" + kind + "）",
                    $"{packet.SrcIp} 向 {packet.DstIp}:{packet.DstPort} 发送了 {kind}，同一网段内任何人都能用抓包工具直接还原账号口令。",
                    "改用 HTTPS/SFTP 等加密协议；如设备不支持，至少把管理口限制在独立 VLAN。",
                    $"{packet.Time:HH:mm:ss} {packet.SrcIp} → {packet.DstIp}:{packet.DstPort} {packet.Info}");
                if (src != null) { src.Risk = Math.Min(100, src.Risk + 20); src.Note("明文凭据"); }
            }
            // TCP 端口级异常（SYN/RST 洪由滑动窗口统一判定，避免重复告警）
            if (packet.Proto == Proto.Tcp) {
                if (packet.DstPort == 23 || packet.SrcPort == 23) {
                    // Frames of 60 bytes or less are skipped, so bare handshake and ACK segments
                    // on port 23 do not raise the alert.
                    if (packet.Length > 60) {
                        Add("telnet", Severity.Medium, packet.SrcIp + "->" + packet.DstIp, "使用 Telnet 明文管理设备",
                            $"{packet.SrcIp} 与 {packet.DstIp} 之间存在 Telnet 明文会话，账号密码与配置可被嗅探。",
                            "关闭 Telnet，改用 SSH/HTTPS 管理；无法关闭时限制管理网段。",
                            $"{packet.Time:HH:mm:ss} {packet.SrcIp} ↔ {packet.DstIp}:23");
                    }
                }
            }
            // 高危端口放行检测：内网主机访问外网敏感端口（如 SMB 445、远程桌面 3389）
            if (packet.Proto == Proto.Tcp && packet.DstPort > 0 &&
                !Decoder.IsPrivate(packet.DstIp) && SuspiciousPorts.Contains(packet.DstPort)) {
                Add("public-service", Severity.Medium, packet.SrcIp + "->" + packet.DstIp + ":" + packet.DstPort,
                    "内网主机直接访问公网高危端口",
                    $"{packet.SrcIp} 正在连接公网 {packet.DstIp}:{packet.DstPort}。该端口（SMB/RDP/数据库等）直接暴露在公网，极易被爆破或利用。",
                    "禁止内网直连公网该类端口，改走 VPN/跳板机；在出口防火墙上做阻断。",
                    $"{packet.Time:HH:mm:ss} {packet.SrcIp} → {packet.DstIp}:{packet.DstPort}");
            }
            // 远控/挖矿常用端口
            if (packet.Proto == Proto.Tcp && packet.DstPort > 0 && MiningPorts.Contains(packet.DstPort)) {
                Add("mining-port", Severity.Medium, packet.SrcIp + "->" + packet.DstIp + ":" + packet.DstPort, "访问挖矿/代理常用端口",
                    $"{packet.SrcIp} 连接 {packet.DstIp}:{packet.DstPort}，该端口常被挖矿木马或代理工具使用。",
                    "核对该主机进程与连接（netstat -ano），确认软件来源；异常则断网查杀。",
                    $"{packet.Time:HH:mm:ss} {packet.SrcIp} → {packet.DstIp}:{packet.DstPort}");
            }
            // DNS 隧道特征：查询极长或含超长标签的域名
            if (packet.DnsPort && !packet.DnsIsResponse && packet.DnsName.Length > 0) {
                var labels = packet.DnsName.Split('.');
                var tooLong = packet.DnsName.Length >= 45;
                var anyLabelLong = labels.Any(l => l.Length >= 30);
                var manyLabels = labels.Length >= 6;
                // Any one test is enough: a name of 45 or more characters, a label of 30 or more,
                // or 6 or more labels with one of at least 20. Example: a name with six short
                // labels and 25 characters in total does not match.
                if (tooLong || anyLabelLong || (manyLabels && labels.Any(l => l.Length >= 20))) {
                    Add("dns-tunnel", Severity.Medium, packet.SrcIp, "DNS 查询含超长随机域名（DNS 隧道嫌疑）",
                        $"{packet.SrcIp} 查询了超长域名：{packet.DnsName}（长度 {packet.DnsName.Length}，{labels.Length} 级）。这类域名常见于 DNS 隧道外联或 DGA 恶意程序。",
                        "在 DNS 服务器上查看该主机的查询日志；命中则隔离主机，并在出口禁止未知 DNS。",
                        $"{packet.Time:HH:mm:ss} {packet.DnsName}");
                }
            }
            // IGMP 报文
            if (packet.Proto == Proto.Igmp) {
                Add("igmp", Severity.Low, packet.SrcIp, "组播/IGMP 报文（可能引起组播泛洪）",
                    packet.SrcIp + " 发出 IGMP 报文。若交换机未启用 IGMP Snooping，组播流量会泛洪到所有端口。",
                    "在交换机上启用 IGMP Snooping / 组播抑制。",
                    $"{packet.Time:HH:mm:ss} {packet.SrcIp} → {packet.DstIp}");
            }
            // 明文 HTTP 访问
            if (packet.HttpHost.Length > 0 && packet.DstPort != 443) {
                Add("cleartext-http", Severity.Low, packet.SrcIp, "使用明文 HTTP 访问网站",
                    $"{packet.SrcIp} 访问 http://{packet.HttpHost}（明文），页面内容与提交的数据可被同网段嗅探。",
                    "优先使用 HTTPS；对不支持 HTTPS 的内网系统，限制访问范围。",
                    $"{packet.Time:HH:mm:ss} {packet.HttpHost}");
            }
        }


        // 公网高危服务端口（远程管理/数据库等）
        static readonly HashSet<int> SuspiciousPorts = new HashSet<int> {
            23, 21, 445, 3389, 1433, 3306, 6379, 27017, 5900, 2375, 11211, 9200, 5432, 1521 };
        static readonly HashSet<int> MiningPorts = new HashSet<int> {
            3333, 4444, 5555, 6666, 7777, 9999, 14444, 45560, 1080, 9050 };

        #endregion

        #region 时间序列 / 统计

        /// <summary>每秒调用一次，计算当前区间的速率并写入时间序列。</summary>
        public void Tick(DateTime now) {
            lock (_sync) {
                // The interval is floored at 0.2 s so that a Tick arriving right after the
                // previous one cannot inflate the rate. Example: 50 packets over 0.5 s give 100
                // pps.
                var elapsed = Math.Max(0.2, (now - _windowStart).TotalSeconds);
                _pps = _windowPackets / elapsed;
                _bps = _windowBytes / elapsed;
                _timeline.Add(new TimePoint { Time = now, Pps = _pps, Bps = _bps });
                // Keeps the last 300 points, about five minutes at one Tick per second.
                if (_timeline.Count > 300) _timeline.RemoveRange(0, _timeline.Count - 300);
                _windowStart = now; _windowPackets = 0; _windowBytes = 0;
            }
        }

        /// <summary>
        /// 演示模式下直接注入速率（没有真实包流经引擎）。
        /// </summary>
        public void SetSimulatedRate(double pps, double bps) {
            // Values set here last only until the next Tick recomputes them from the window
            // counters.
            lock (_sync) { _pps = pps; _bps = bps; }
        }

        public void GetTcpTotals(out long dataPackets, out long retrans, out long rst) {
            lock (_sync) {
                dataPackets = 0; retrans = 0; rst = 0;
                foreach (var q in _tcpFlows.Values) { dataPackets += q.DataPackets; retrans += q.Retrans; rst += q.Rst; }
            }
        }

        /// <summary>近 10 秒广播/组播报文数与占比。</summary>
        public void GetBroadcastStats(out int count, out double percent) {
            lock (_sync) {
                count = _broadcastWindow.Count;
                int total = _packetTimes.Count;
                // The denominator is every packet of the last 10 s, kept in _packetTimes. With no
                // packets the result is 0.
                percent = total > 0 ? count * 100.0 / total : 0;
            }
        }

        public int HealthScore {
            get {
                lock (_sync) {
                    double penalty = 0;
                    // The penalty is per distinct anomaly key, regardless of its Count. Example: 2
                    // High and 3 Medium give 44 + 27 = 71, so the score is 29. Five High already
                    // reach 0.
                    foreach (var a in _anomalies.Values) {
                        switch (a.Severity) {
                            case Severity.High: penalty += 22; break;
                            case Severity.Medium: penalty += 9; break;
                            case Severity.Low: penalty += 3; break;
                            default: penalty += 1; break;
                        }
                    }
                    return Math.Max(0, Math.Min(100, (int)Math.Round(100 - penalty)));
                }
            }
        }

        public AnalysisSnapshot Snapshot() {
            lock (_sync) {
                var hosts = new List<HostStat>(_hosts.Count);
                foreach (var h in _hosts.Values) {
                    var copy = new HostStat {
                        Ip = h.Ip, Mac = h.Mac, Vendor = h.Vendor, Packets = h.Packets, Bytes = h.Bytes,
                        Sent = h.Sent, Recv = h.Recv, FirstSeen = h.FirstSeen, LastSeen = h.LastSeen,
                        IsLocal = h.IsLocal, IsGateway = h.IsGateway, SynCount = h.SynCount, RstCount = h.RstCount,
                        IcmpCount = h.IcmpCount, DnsCount = h.DnsCount, DnsFailCount = h.DnsFailCount, Risk = h.Risk,
                        HostName = h.HostName, MinTtl = h.MinTtl
                    };
                    foreach (var p in h.Ports) copy.Ports.Add(p);
                    foreach (var p in h.OpenPorts) copy.OpenPorts.Add(p);
                    foreach (var p in h.Peers) copy.Peers.Add(p);
                    foreach (var n in h.Notes) copy.Notes.Add(n);
                    hosts.Add(copy);
                }
                var conversations = new List<Conversation>();
                // Only the 400 largest conversations by bytes are copied. TCP details are attached
                // only where a quality entry exists under the same key.
                foreach (var c in _conversations.Values.OrderByDescending(x => x.Bytes).Take(400)) {
                    var copy = new Conversation { Key = c.Key, A = c.A, B = c.B, APort = c.APort, BPort = c.BPort, Proto = c.Proto, Packets = c.Packets, ABytes = c.ABytes, BBytes = c.BBytes, First = c.First, Last = c.Last, Service = c.Service };
                    if (_tcpFlows.TryGetValue(c.Key, out var q)) {
                        copy.RttMs = q.RttMs; copy.Retrans = q.Retrans; copy.RstCount = q.Rst; copy.DataPackets = q.DataPackets;
                        // The first matching state wins: a reset beats closed, closed beats
                        // established, and a SYN without a SYN-ACK shows as no response.
                        copy.TcpState = q.Rst > 0 ? "被重置" : q.Fin > 0 ? "已关闭" : q.SynAck > 0 ? "已建立" : q.Syn > 0 ? "无响应" : "";
                    }
                    conversations.Add(copy);
                }
                // Both this ordering and the escalation in Add compare Severity values directly,
                // so the enum must rank higher severities as larger values.
                var anomalies = _anomalies.Values.OrderByDescending(a => a.Severity).ThenByDescending(a => a.LastSeen)
                    .Select(a => new Anomaly {
                        Id = a.Id, Type = a.Type, Severity = a.Severity, Subject = a.Subject, Title = a.Title, Detail = a.Detail,
                        Suggestion = a.Suggestion, Evidence = a.Evidence, Count = a.Count, FirstSeen = a.FirstSeen, LastSeen = a.LastSeen
                    }).ToList();
                var ports = _portHits.OrderByDescending(p => p.Value).Take(20).ToDictionary(p => p.Key.ToString(), p => p.Value);
                var talkers = _talkerBytes.OrderByDescending(p => p.Value).Take(20).ToDictionary(p => p.Key, p => p.Value);
                var sights = _sights.OrderBy(s => s, StringComparer.Ordinal).Take(200).ToList();
                // HealthScore takes _sync again from inside this lock, which works because the
                // lock is re-entrant.
                return new AnalysisSnapshot {
                    StartedAt = StartedAt, TotalPackets = _totalPackets, TotalBytes = _totalBytes, PacketsPerSecond = _pps, BytesPerSecond = _bps,
                    WindowSeconds = Math.Max(1, _timeline.Count > 1 ? (_timeline[_timeline.Count - 1].Time - _timeline[0].Time).TotalSeconds : 1),
                    ProtoPackets = new Dictionary<Proto, long>(_protoPackets), ProtoBytes = new Dictionary<Proto, long>(_protoBytes),
                    Hosts = hosts.OrderByDescending(h => h.Bytes).ToList(), Conversations = conversations,
                    Anomalies = anomalies, PortHits = ports, Talkers = talkers, HealthScore = HealthScore,
                    ArpBindings = new Dictionary<string, string>(_ipMacBindings, StringComparer.Ordinal), Sights = sights
                };
            }
        }

        public IReadOnlyList<TimePoint> Timeline { get { lock (_sync) return _timeline.ToList(); } }

        #endregion

        #region 结果写入

        /// <summary>
        /// Anomalies are merged by type plus subject. A repeat bumps Count and LastSeen and
        /// replaces Detail and Evidence, while Title and Suggestion stay from the first hit.
        /// Severity is only ever raised. Timestamps use DateTime.Now, not packet time.
        /// </summary>
        Anomaly Add(string type, Severity severity, string subject, string title, string detail, string suggestion, string evidence) {
            var key = type + "|" + subject;
            if (_anomalies.TryGetValue(key, out var existing)) {
                existing.Count++; existing.LastSeen = DateTime.Now; existing.Detail = detail; existing.Evidence = evidence;
                if (severity > existing.Severity) existing.Severity = severity;
                return existing;
            }
            var anomaly = new Anomaly { Id = key, Type = type, Severity = severity, Subject = subject, Title = title, Detail = detail, Suggestion = suggestion, Evidence = evidence, FirstSeen = DateTime.Now, LastSeen = DateTime.Now };
            _anomalies[key] = anomaly;
            return anomaly;
        }
        #endregion

        #region 导出

        public string BuildHostTableText() {
            var sb = new System.Text.StringBuilder();
            // Snapshot takes the lock and returns copies, so the text is built outside the lock.
            var snap = Snapshot();
            sb.AppendLine("IP\tMAC\t厂商\t包数\t字节\t风险\t备注");
            foreach (var host in snap.Hosts) {
                sb.Append(host.Ip).Append('\t').Append(host.Mac).Append('\t').Append(host.Vendor).Append('\t')
                  .Append(host.Packets).Append('\t').Append(host.Bytes).Append('\t').Append(host.Risk).Append('\t')
                  .AppendLine(string.Join(";", host.Notes));
            }
            return sb.ToString();
        }
        #endregion
    }
}
