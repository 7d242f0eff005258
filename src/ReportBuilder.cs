/*
 * Turns one analyzer snapshot into a plain-text report with seven numbered sections: overall
 * verdict, traffic summary, detected anomalies, host ranking with ARP bindings, conversation
 * ranking, visited names, and fixed notes. Build takes the snapshot once at the start, so every
 * figure in the report comes from that one moment, while the generation time and duration use the
 * clock at build time. Save is independent of Build: it only writes text it is given into a new
 * timestamped file and returns the full path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanSniffer
{
    /// <summary>生成纯文本“抓包分析报告”。</summary>
    public static class ReportBuilder
    {
        public static string Build(Analyzer analyzer, string interfaceName, string source, bool live)
        {
            AnalysisSnapshot snap = analyzer.Snapshot();
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("局域网抓包分析报告");
            sb.AppendLine("==================================================");
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("版权：星河网络工作室");
            sb.AppendLine("数据来源：" + source + (live ? "（实时抓包）" : "（离线文件）"));
            sb.AppendLine("监听网卡：" + interfaceName);
            sb.AppendLine("开始时间：" + snap.StartedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            // Duration is shown as whole hours plus ":mm:ss", so runs longer than a day keep
            // counting hours; for example 1 day 2 h 5 min 7 s gives TotalHours 26.085, printed as
            // "26:05:07".
            TimeSpan elapsed = DateTime.Now - snap.StartedAt;
            sb.AppendLine("持续时间：" + ((int)elapsed.TotalHours).ToString("00") + elapsed.ToString(@"\:mm\:ss"));
            sb.AppendLine();

            sb.AppendLine("一、总体结论");
            sb.AppendLine("--------------------------------------------------");
            sb.AppendLine(string.Format("健康评分：{0} / 100", snap.HealthScore));
            // Each anomaly is counted once by its own severity; these counts feed both the summary
            // line and Verdict.
            int high = snap.Anomalies.Count(a => a.Severity == Severity.High);
            int med = snap.Anomalies.Count(a => a.Severity == Severity.Medium);
            int low = snap.Anomalies.Count(a => a.Severity == Severity.Low);
            sb.AppendLine(string.Format("异常数量：高 {0} 项 / 中 {1} 项 / 低 {2} 项", high, med, low));
            sb.AppendLine("总体判断：" + Verdict(snap.HealthScore, high, med));
            sb.AppendLine();

            sb.AppendLine("二、流量概况");
            sb.AppendLine("--------------------------------------------------");
            sb.AppendLine(string.Format("数据包总数：{0:N0}", snap.TotalPackets));
            // Sizes use binary megabytes (1024 × 1024 bytes), while the rate below uses decimal
            // megabits, so 125000 bytes per second prints as 1.00 Mbps.
            sb.AppendLine(string.Format("总流量：{0:N2} MB", snap.TotalBytes / 1024.0 / 1024.0));
            sb.AppendLine(string.Format("实时速率：{0:N0} 包/秒，{1:N2} Mbps",
                snap.PacketsPerSecond, snap.BytesPerSecond * 8 / 1000000.0));
            sb.AppendLine("协议分布：");
            // Protocols are listed from most to fewest packets, so the dominant protocol comes
            // first.
            foreach (KeyValuePair<Proto, long> p in snap.ProtoPackets.OrderByDescending(p => p.Value))
            {
                // The zero check keeps an empty capture from dividing by zero; otherwise, for
                // example, 300 of 1200 packets gives 25.0%.
                double ratio = snap.TotalPackets == 0 ? 0 : p.Value * 100.0 / snap.TotalPackets;
                string protoName;
                switch (p.Key)
                {
                    case Proto.Arp:
                        protoName = "ARP";
                        break;
                    case Proto.Tcp:
                        protoName = "TCP";
                        break;
                    case Proto.Udp:
                        protoName = "UDP";
                        break;
                    case Proto.Icmp:
                        protoName = "ICMP";
                        break;
                    case Proto.Igmp:
                        protoName = "IGMP";
                        break;
                    default:
                        protoName = "其他";
                        break;
                }
                // The name is left-aligned in six columns and the numbers are right-aligned, so
                // the rows line up when viewed in a monospaced font.
                sb.AppendLine(string.Format("  {0,-6}", protoName)
                    + string.Format("{0,8:N0} 包   {1,6:N1}%   {2,8:N2} MB", p.Value, ratio,
                        LookupBytes(snap.ProtoBytes, p.Key) / 1024.0 / 1024.0));
            }
            sb.AppendLine();

            sb.AppendLine("三、自动发现的异常");
            sb.AppendLine("--------------------------------------------------");
            if (snap.Anomalies.Count == 0)
            {
                sb.AppendLine("未发现明显异常。若网络确实存在故障，可延长抓包时间或换到镜像端口再试。");
            }
            else
            {
                int idx = 1;
                foreach (Anomaly a in snap.Anomalies)
                {
                    // Numbering starts at 1 and follows the snapshot's anomaly order.
                    sb.AppendLine(string.Format("{0}. [{1}] {2}", idx++, Theme.SeverityText(a.Severity), a.Title));
                    sb.AppendLine(string.Format("   涉及对象：{0}    出现次数：{1}", a.Subject, a.Count));
                    sb.AppendLine(string.Format("   时间：{0:HH:mm:ss} ~ {1:HH:mm:ss}", a.FirstSeen, a.LastSeen));
                    sb.AppendLine("   分析：" + a.Detail);
                    sb.AppendLine("   建议：" + a.Suggestion);
                    // The evidence line is printed only when there is evidence text, so anomalies
                    // without it get no empty label.
                    if (a.Evidence.Length > 0)
                    {
                        sb.AppendLine("   证据：" + a.Evidence);
                    }
                    sb.AppendLine();
                }
            }

            sb.AppendLine("四、主机排名（按流量）");
            sb.AppendLine("--------------------------------------------------");
            sb.AppendLine("IP\t主机名\t系统\t包数\t流量\t角色\tMAC\t开放端口\t风险");
            // Only the first 20 hosts in snapshot order are printed; the table is tab-separated so
            // it can be pasted into a spreadsheet.
            foreach (HostStat h in snap.Hosts.Take(20))
            {
                string name = h.HostName.Length > 0 ? h.HostName : "-";
                // For the local machine a fixed label replaces any OS guess; a dash marks every
                // empty field.
                string os = h.IsLocal ? "本机" : (h.OsGuess.Length > 0 ? h.OsGuess : "-");
                string mac = h.Mac.Length > 0 ? h.Mac : "-";
                // At most the 10 lowest open port numbers are listed, in ascending order, to keep
                // each row short.
                string ports = h.OpenPorts.Count > 0
                    ? string.Join(",", h.OpenPorts.OrderBy(x => x).Take(10)) : "-";
                sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3:N0}\t{4:N2} MB\t{5}\t{6}\t{7}\t{8}",
                    h.Ip, name, os, h.Packets, h.Bytes / 1024.0 / 1024.0, h.Role, mac, ports, h.Risk));
            }
            if (snap.ArpBindings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("ARP 绑定（本机 ARP 表，可用于核对 IP 与 MAC 是否被篡改）");
                sb.AppendLine("--------------------------------------------------");
                // Ordinal ordering sorts IP keys as text, not numerically, so an address ending
                // ".10" comes before one ending ".2".
                foreach (KeyValuePair<string, string> b in snap.ArpBindings.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine(b.Key + "\t" + b.Value + "\t" + ArpTable.Vendor(b.Value));
                }
            }
            sb.AppendLine();

            sb.AppendLine("五、会话排名（按流量）");
            sb.AppendLine("--------------------------------------------------");
            foreach (Conversation c in snap.Conversations.Take(15))
            {
                // RTT, retransmission and state are appended only for conversations that carried
                // data packets; others get an empty tail.
                string extra = c.DataPackets > 0
                    ? string.Format("RTT {0} 重传 {1:N1}% 状态 {2}", c.RttText, c.RetransRate, c.TcpState) : "";
                sb.AppendLine(string.Format("{0}  {1,-7} {2,7:N0} 包  {3,8:N2} MB  持续 {4:N1}s  {5}",
                    c.Display, c.Service, c.Packets, c.Bytes / 1024.0 / 1024.0, (c.Last - c.First).TotalSeconds, extra));
            }
            sb.AppendLine();

            sb.AppendLine("六、访问目标（SNI / HTTP Host / DNS）");
            sb.AppendLine("--------------------------------------------------");
            // Sights are prefixed strings; each category is chosen by its prefix, the prefix is
            // cut off by its exact length (4, 5, 4), and at most 25 entries are kept in snapshot
            // order.
            List<string> https = snap.Sights.Where(s => s.StartsWith("sni:", StringComparison.Ordinal))
                .Select(s => s.Substring(4)).Take(25).ToList();
            List<string> http = snap.Sights.Where(s => s.StartsWith("http:", StringComparison.Ordinal))
                .Select(s => s.Substring(5)).Take(25).ToList();
            List<string> dns = snap.Sights.Where(s => s.StartsWith("dns:", StringComparison.Ordinal))
                .Select(s => s.Substring(4)).Take(25).ToList();
            sb.AppendLine("HTTPS 站点：" + (https.Count > 0 ? string.Join("  ", https) : "无"));
            sb.AppendLine("HTTP 站点：" + (http.Count > 0 ? string.Join("  ", http) : "无"));
            sb.AppendLine("DNS 域名：" + (dns.Count > 0 ? string.Join("  ", dns) : "无"));
            sb.AppendLine();

            sb.AppendLine("七、说明");
            sb.AppendLine("--------------------------------------------------");
            sb.AppendLine("1. 本工具基于原始套接字在 IP 层抓包，只看到进出本机的流量；");
            sb.AppendLine("   若要分析全网流量，请在交换机上做端口镜像，或导入 Wireshark 抓的 pcap 文件。");
            sb.AppendLine("2. 异常判定基于常见攻击/故障特征阈值，结果仅供排查参考，需结合现场确认。");
            sb.AppendLine("3. 抓包内容可能包含账号、密码等敏感信息，请妥善保管报告文件。");
            sb.AppendLine("4. 版权：星河网络工作室");
            return sb.ToString();
        }

        /// <summary>
        /// Returns 0 when a protocol has a packet count but no byte entry, so a missing key never
        /// throws.
        /// </summary>
        private static long LookupBytes(Dictionary<Proto, long> map, Proto key)
        {
            long v;
            return map.TryGetValue(key, out v) ? v : 0;
        }

        /// <summary>
        /// High-severity anomalies take precedence; otherwise any medium anomaly or a score under
        /// 70 gives the middle verdict, so a score of 65 with no anomalies still reports "some
        /// anomalies".
        /// </summary>
        private static string Verdict(int score, int high, int medium)
        {
            if (high > 0)
            {
                return "存在高危异常，建议立即人工核查（重点看 ARP 欺骗、明文凭据、私接 DHCP）。";
            }
            if (medium > 0 || score < 70)
            {
                return "存在一定异常，多为扫描、广播或配置问题，建议按建议逐项处理。";
            }
            return "网络流量未见明显异常。";
        }

        public static string Save(string text, string directory)
        {
            System.IO.Directory.CreateDirectory(directory);
            // The filename carries the time to the second, so two saves within the same second
            // into the same directory target the same path.
            string path = System.IO.Path.Combine(directory,
                "局域网抓包分析报告_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            // UTF-8 with a byte order mark, which lets plain-text editors recognise the Chinese
            // text correctly.
            System.IO.File.WriteAllText(path, text, new UTF8Encoding(true));
            return path;
        }
    }
}
