/*
 * Builds a fixed, time-ordered list of synthetic packet records and replays it into an Analyzer.
 * The list holds ordinary browsing plus a series of anomalies: a port scan, a SYN burst,
 * NXDOMAIN-heavy and long TXT DNS queries, plaintext logins, a second DHCP offer, an ARP broadcast
 * burst, unusual ports, a ping sweep, IGMP, and an SMB flow whose sequence numbers rewind. Feed
 * calls Build and ingests each record in time order. It calls Tick whenever at least one second of
 * packet time has passed, and can forward each record to a callback. After the replay it reports
 * two MAC bindings for the gateway and sets a simulated rate. Build only constructs data; it never
 * touches the analyzer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanSniffer
{
    public static class DemoFeed
    {
        /// <summary>
        /// Source of the browsing traffic and the destination of the gateway's ARP reply.
        /// </summary>
        public const string LocalIp = "192.168.1.100";
        /// <summary>
        /// Serves as the DNS server, the first DHCP server and the IGMP source, and is the IP whose
        /// MAC binding Feed reports twice.
        /// </summary>
        public const string Gateway = "192.168.1.1";

        // 把合成出来的数据包逐个喂给真实的分析引擎。
        // 干扰指标并不是只有画面好看——它们会被真正的分析器识别出来并出现在报告里。
        public static void Feed(Analyzer analyzer, Action<PacketRecord> onPacket = null, Random random = null)
        {
            // With the fixed seed, the random DGA names and tunnel labels come out the same on
            // every run when no Random is passed in.
            if (random == null) random = new Random(20261115);
            var packets = Build(random);
            // Starting at the first packet's time means the first Tick fires only when a packet is
            // at least one second later. An empty list falls back to now, and the loop then does
            // nothing.
            var last = packets.Count > 0 ? packets[0].Time : DateTime.Now;
            foreach (var pkt in packets)
            {
                // Tick runs before Ingest of the packet that crossed the boundary and uses that
                // packet's time. For example, packets at 0.0, 0.6 and 1.2 s give one Tick, at 1.2
                // s. A gap of several seconds still yields only one Tick.
                if ((pkt.Time - last).TotalSeconds >= 1)
                {
                    analyzer.Tick(pkt.Time);
                    last = pkt.Time;
                }
                analyzer.Ingest(pkt);
                if (onPacket != null) onPacket(pkt);
            }
            // Both bindings use wall-clock time, not packet time. They map the gateway IP to two
            // different MACs 15 seconds apart, so the analyzer sees the gateway's MAC change.
            analyzer.ObserveBinding(Gateway, "B4-0F-3B-11-22-33", DateTime.Now.AddSeconds(-20));
            analyzer.ObserveBinding(Gateway, "00-11-22-33-44-55", DateTime.Now.AddSeconds(-5));
            analyzer.SetSimulatedRate(1780, 2673868.8);
        }

        /// <summary>
        /// Each scenario is appended in its own block and the whole list is sorted at the end. The
        /// Random only drives the DGA names and the tunnel labels.
        /// </summary>
        public static List<PacketRecord> Build(Random random)
        {
            // Fills the fields shared by most records. Transport is the enum name in upper case,
            // so Proto.Tcp gives "TCP". Broadcast is computed from the destination address, and
            // TTL is fixed at 128. Scenario-specific fields are set on the returned object
            // afterwards.
            PacketRecord Make(Proto proto, string src, string dst, int sport, int dport, int length,
                              string info, DateTime time)
            {
                return new PacketRecord
                {
                    Time = time,
                    SrcIp = src, DstIp = dst,
                    Proto = proto,
                    SrcPort = sport, DstPort = dport,
                    Length = length, Info = info,
                    Transport = proto.ToString().ToUpperInvariant(),
                    Broadcast = Decoder.IsBroadcastOrMulticast(dst),
                    Ttl = 128
                };
            }

            var list = new List<PacketRecord>();
            // Every timestamp is an offset from this anchor, 42 seconds before the call. The SMB
            // block runs to about 47 s after it, so its last records fall a few seconds past the
            // call time.
            var now = DateTime.Now.AddSeconds(-42);

            // ---------- 正常的网页浏览：HTTPS + DNS ----------
            string[] sites = { "www.baidu.com", "www.qq.com", "update.microsoft.com", "cdn.jsdelivr.net" };
            for (int i = 0; i < 26; i++)
            {
                // The 26 iterations cycle through the four sites; for example, i = 5 picks
                // sites[1]. Each HTTPS record is followed 40 ms later by a DNS query to the
                // gateway for the same site.
                var site = sites[i % sites.Length];
                var ts = now.AddSeconds(i);
                var pkt = Make(Proto.Tcp, LocalIp, "110.242." + (i % 200) + ".10",
                               50000 + i, 443, 320,
                               (50000 + i) + " → 443 [PSH|ACK] Seq=1 Win=64240  TLS ClientHello SNI=" + site, ts);
                pkt.Sni = site; pkt.Flags = "PSH|ACK";
                list.Add(pkt);
                list.Add(Make(Proto.Udp, LocalIp, Gateway, 51000 + i, 53, 74,
                              "DNS 查询 " + site + " A", ts.AddMilliseconds(40)));
            }

            // ---------- 端口扫描：访客机对大量端口发 SYN ----------
            for (int port = 1; port <= 70; port++)
            {
                // One host sends SYNs to ports 1–70 on a single target, 30 ms apart. This spans
                // about 2.1 s, starting 8 s after the anchor.
                var ts = now.AddSeconds(8).AddMilliseconds(port * 30);
                var pkt = Make(Proto.Tcp, "192.168.1.66", "192.168.1.10", 40000 + port, port, 60,
                               (40000 + port) + " → " + port + " [SYN] Seq=0 Win=64240", ts);
                pkt.Flags = "SYN"; list.Add(pkt);
            }

            // ---------- 大量 SYN 连接到 80 端口 ----------
            for (int i = 0; i < 210; i++)
            {
                // 210 SYNs to port 80 from one host, each from a new source port 45000 + i. They
                // are 20 ms apart, about 4.2 s in total.
                var ts = now.AddSeconds(12).AddMilliseconds(i * 20);
                var pkt = Make(Proto.Tcp, "192.168.1.77", "192.168.1.10", 45000 + i, 80, 60,
                               (45000 + i) + " → 80 [SYN] Seq=0 Win=8192", ts);
                pkt.Flags = "SYN"; list.Add(pkt);
            }

            // ---------- DNS 隧道 + DGA ----------
            for (int i = 0; i < 22; i++)
            {
                var ts = now.AddSeconds(15).AddMilliseconds(i * 200);
                // Random.Next's upper bound is exclusive, so the digits run from 100000 to 999998.
                // Each query is paired with a response 60 ms later that has the ports swapped and
                // rcode 3 (NXDOMAIN).
                var dgaName = "x" + random.Next(100000, 999999) + "-ads." + (random.Next(2) == 0 ? "xyz" : "top");
                var q = Make(Proto.Udp, "192.168.1.30", Gateway, 52000 + i, 53, 78,
                             "DNS 查询 " + dgaName + " A", ts);
                q.DnsPort = true; q.DnsName = dgaName; q.DnsQueryType = 1;
                list.Add(q);
                var resp = Make(Proto.Udp, Gateway, "192.168.1.30", 53, 52000 + i, 96,
                                "DNS 响应 NXDOMAIN " + dgaName + " A", ts.AddMilliseconds(60));
                resp.DnsPort = true; resp.DnsName = dgaName; resp.DnsIsResponse = true; resp.DnsRcode = 3;
                list.Add(resp);
            }
            for (int i = 0; i < 6; i++)
            {
                // Each label has 30 characters drawn from the 32-symbol base32 alphabet. The name
                // repeats the first 12 characters as a second label, giving 30 + 1 + 12 + 19 = 62
                // characters. The queries use type 16 (TXT), and no responses are generated.
                var chars = new char[30];
                for (int j = 0; j < chars.Length; j++)
                    chars[j] = "abcdefghijklmnopqrstuvwxyz234567"[random.Next("abcdefghijklmnopqrstuvwxyz234567".Length)];
                var sub = new string(chars);
                var name = sub + "." + sub.Substring(0, 12) + ".tunnel.example.com";
                var ts = now.AddSeconds(19).AddMilliseconds(i * 120);
                var q = Make(Proto.Udp, "192.168.1.88", Gateway, 53000 + i, 53, 120,
                             "DNS 查询 " + name + " TXT", ts);
                q.DnsPort = true; q.DnsName = name; q.DnsQueryType = 16;
                list.Add(q);
            }

            // ---------- 明文凭据 ----------
            var httpLogin = Make(Proto.Tcp, "192.168.1.20", "192.168.1.10", 49500, 80, 420,
                                 "49500 → 80 [PSH|ACK] Seq=1 Win=64240  HTTP POST /login.asp Host=oa.local  明文 Basic 认证 ⚠",
                                 now.AddSeconds(22));
            // Only the POST carries HttpBasic. The GET to the same host sets just the host and
            // flags.
            httpLogin.HttpHost = "oa.local"; httpLogin.HttpBasic = true; httpLogin.Flags = "PSH|ACK";
            list.Add(httpLogin);
            var httpGet = Make(Proto.Tcp, "192.168.1.20", "192.168.1.10", 49501, 80, 380,
                               "49501 → 80 [PSH|ACK] Seq=1 Win=64240  HTTP GET /index.html Host=oa.local",
                               now.AddSeconds(23));
            httpGet.HttpHost = "oa.local"; httpGet.Flags = "PSH|ACK";
            list.Add(httpGet);
            var ftpPass = Make(Proto.Tcp, "192.168.1.21", "192.168.1.10", 49502, 21, 90,
                               "49502 → 21 [PSH|ACK] Seq=1 Win=64240  FTP PASS admin@123  ⚠ 明文密码",
                               now.AddSeconds(24));
            // The FTP record is marked through FtpPassword. The Telnet records that follow carry
            // no extra fields, only port 23 and their Info text.
            ftpPass.FtpPassword = true; ftpPass.Flags = "PSH|ACK";
            list.Add(ftpPass);
            for (int i = 0; i < 3; i++)
            {
                list.Add(Make(Proto.Tcp, "192.168.1.50", "192.168.1.2", 49510 + i, 23, 120,
                              (49510 + i) + " → 23 [PSH|ACK] Seq=1 Win=64240  Telnet 明文会话",
                              now.AddSeconds(26).AddMilliseconds(i * 300)));
            }

            // ---------- DHCP 有两台服务器应答（第二台是假的）----------
            var offer1 = Make(Proto.Udp, Gateway, "255.255.255.255", 67, 68, 342,
                              "67 → 68  DHCP 提供 (OFFER)", now.AddSeconds(27));
            // Two OFFERs (message type 2) arrive one second apart from different DhcpServer
            // values.
            offer1.DhcpServer = Gateway; offer1.DhcpMessageType = 2;
            list.Add(offer1);
            var offer2 = Make(Proto.Udp, "192.168.1.99", "255.255.255.255", 67, 68, 342,
                              "67 → 68  DHCP 提供 (OFFER)", now.AddSeconds(28));
            offer2.DhcpServer = "192.168.1.99"; offer2.DhcpMessageType = 2;
            list.Add(offer2);

            // ---------- 广播风暴 ----------
            for (int i = 0; i < 90; i++)
            {
                var ts = now.AddSeconds(30).AddMilliseconds(i * 25);
                // Built directly instead of through Make because it needs MAC addresses. The 90
                // frames rotate over 40 sources (i % 40) and are 25 ms apart. The MAC's fourth
                // byte is the last IP octet in hex; for example, i = 5 gives .25 and
                // 3C-46-D8-19-11-01.
                var pkt = new PacketRecord
                {
                    Time = ts,
                    SrcIp = "192.168.1." + (20 + i % 40),
                    DstIp = "255.255.255.255",
                    SrcMac = "3C-46-D8-" + (20 + i % 40).ToString("X2") + "-11-01",
                    DstMac = "FF-FF-FF-FF-FF-FF",
                    Proto = Proto.Arp,
                    Length = 60,
                    Broadcast = true,
                    Transport = "ARP",
                    Info = "ARP 请求：谁是 192.168.1.1？"
                };
                list.Add(pkt);
            }

            // ---------- 可疑端口（3333 挖矿 / 3389 远控）----------
            list.Add(Make(Proto.Tcp, "192.168.1.40", "203.0.113.35", 50000, 3333, 60,
                          "50000 → 3333 [SYN] Seq=0 Win=64240", now.AddSeconds(33)));
            list.Add(Make(Proto.Tcp, "192.168.1.50", "203.0.113.8", 50001, 3389, 60,
                          "50001 → 3389 [SYN] Seq=0 Win=64240", now.AddSeconds(34)));

            // ---------- PING 洪泛 ----------
            for (int i = 1; i <= 20; i++)
            {
                // ICMP echo requests go from one host to .1 through .20, 40 ms apart, with both
                // ports left at zero.
                list.Add(Make(Proto.Icmp, "192.168.1.66", "192.168.1." + i, 0, 0, 74, "Echo 请求",
                              now.AddSeconds(35).AddMilliseconds(i * 40)));
            }

            // ---------- IGMP 洪泛 ----------
            for (int i = 0; i < 4; i++)
            {
                list.Add(Make(Proto.Igmp, Gateway, "224.0.0.1", 0, 0, 60, "IGMP type 17",
                              now.AddSeconds(37).AddMilliseconds(i * 400)));
            }

            // ---------- TCP 重传（SMB 传大文件卡顿）----------
            var smb = Make(Proto.Tcp, "192.168.1.60", "192.168.1.10", 50002, 445, 60,
                           "50002 → 445 [SYN] Seq=0 Win=64240", now.AddSeconds(37));
            // The SYN and the SYN|ACK, 18 ms apart, open the flow before the data records.
            smb.Flags = "SYN"; list.Add(smb);
            var smbSynAck = Make(Proto.Tcp, "192.168.1.10", "192.168.1.60", 445, 50002, 60,
                                 "445 → 50002 [SYN|ACK] Seq=0 Win=64240", now.AddSeconds(37).AddMilliseconds(18));
            smbSynAck.Flags = "SYN|ACK"; list.Add(smbSynAck);
            // 18000 records 0.5 ms apart make the burst span about 9 s. Each record is 1460 bytes
            // long and carries a 1400-byte payload.
            for (int i = 0; i < 18000; i++)
            {
                var ts = now.AddSeconds(38).AddMilliseconds(i * 0.5);
                var pkt = Make(Proto.Tcp, "192.168.1.60", "192.168.1.10", 50002, 445, 1460,
                               "50002 → 445 [PSH|ACK] Seq=" + (i * 1400) + " Win=64240  SMB 数据", ts);
                // Seq is normally i × 1400. Every 25th record reuses the previous record's Seq;
                // for example, i = 25 gets 33600, the Seq of i = 24. That gives 719 repeats, at i
                // = 25 through 17975. The Info text still shows i × 1400.
                pkt.Flags = "PSH|ACK"; pkt.PayloadLength = 1400; pkt.Seq = (uint)(i * 1400);
                // 每 25 个包把序号往回退一次 → 逐个判重传
                if (i > 0 && i % 25 == 0) pkt.Seq = (uint)((i - 1) * 1400);
                list.Add(pkt);
            }

            // ---------- mDNS / NetBIOS 主机名 ----------
            var mdns = Make(Proto.Udp, "192.168.1.10", "224.0.0.251", 5353, 5353, 96,
                            "mDNS  oa-server.local", now.AddSeconds(2));
            // The mDNS record carries both a DNS name and a host name. Its time offset of 2 s is
            // earlier than the blocks above, and the final sort puts it in place.
            mdns.DnsPort = true; mdns.DnsName = "oa-server.local"; mdns.HostName = "oa-server";
            list.Add(mdns);
            var nb = Make(Proto.Udp, "192.168.1.20", "192.168.1.255", 137, 137, 92,
                          "NetBIOS 名称：FINANCE-PC", now.AddSeconds(3));
            nb.HostName = "FINANCE-PC";
            list.Add(nb);

            // ---------- DHCP 请求主机名 ----------
            var dhcpReq = Make(Proto.Udp, "192.168.1.60", "255.255.255.255", 68, 67, 342,
                               "DHCP 请求 (REQUEST)", now.AddSeconds(4));
            // The DHCP REQUEST (type 3) carries its host name in both DhcpHostName and HostName.
            dhcpReq.DhcpMessageType = 3; dhcpReq.DhcpHostName = "BACKUP-PC"; dhcpReq.HostName = "BACKUP-PC";
            list.Add(dhcpReq);

            // ---------- 正常的 ARP 应答 ----------
            list.Add(Make(Proto.Arp, Gateway, LocalIp, 0, 0, 60,
                          "ARP 应答：192.168.1.1 在 B4-0F-3B-11-22-33", now.AddSeconds(1)));

            // Blocks are appended out of time order, and Feed's tick logic relies on times that
            // never decrease. OrderBy is stable, so records with equal times keep their insertion
            // order; for example, the first IGMP record and the SMB SYN both fall at 37 s.
            return list.OrderBy(p => p.Time).ToList();
        }
    }
}
