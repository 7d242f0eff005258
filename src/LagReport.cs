/*
 * Holds the data for a network lag diagnosis and renders it as a fixed three-section plain-text
 * report. LagMetrics carries the measured values, where -1 in the RTT and DNS timing fields means
 * the value was not measured. LagFinding carries one issue tagged with a severity. LagReport
 * combines both. Its verdict is the first finding's title, and its findings are numbered in list
 * order, so the caller controls priority by ordering the list.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;

namespace LanSniffer
{
    // 诊断结果：指标 + 问题清单 + 结论
    public sealed class LagMetrics
    {
        /// <summary>
        /// A value of zero or below hides the link speed in the header and the share-of-link
        /// percentage in the metrics.
        /// </summary>
        public double LinkMbps;
        public double GatewayJitter;
        public double GatewayLoss;
        public int GatewaySamples;
        public double InternetJitter;
        public double InternetLoss;
        public int InternetSamples;
        public long TcpDataPackets;
        public long TcpRetrans;
        public long TcpRst;
        public double TcpRetransPct;
        public int DnsQueries;
        public int DnsFailures;
        public double DnsFailPct;
        public double LocalMbps;
        public int BroadcastCount;
        public double BroadcastPct;
        public long NicInErrors;
        public long NicOutErrors;
        public long NicInDiscards;
        public long NicOutDiscards;
        public double Seconds;
        /// <summary>
        /// Depends only on GatewayIp being non-empty. A fresh instance reports false because
        /// GatewayIp starts as "".
        /// </summary>
        public bool HasGateway { get { return GatewayIp.Length > 0; } }
        public string GatewayIp = "";
        public string DnsServer = "";
        public string NicName = "";
        /// <summary>
        /// -1 marks these values as not measured, and FormatMs prints it as "-".
        /// </summary>
        public double GatewayRttAvg = -1, GatewayRttMax = -1;
        public double InternetRttAvg = -1, InternetRttMax = -1;
        public double DnsAvgMs = -1, DnsMaxMs = -1;
    }

    public sealed class LagFinding
    {
        public Severity Severity { get; set; }
        public string Title { get; set; } = "";
        public string Evidence { get; set; } = "";
        public string Suggestion { get; set; } = "";
        /// <summary>
        /// Uses the same 【severity】 prefix as the numbered lines in ToText.
        /// </summary>
        public string Display { get { return "【" + Theme.SeverityText(Severity) + "】" + Title; } }
    }

    public sealed class LagReport
    {
        public LagMetrics Metrics { get; set; } = new LagMetrics();
        public List<LagFinding> Findings { get; set; } = new List<LagFinding>();
        public DateTime Started { get; set; } = DateTime.Now;
        public double Seconds { get; set; }

        /// <summary>
        /// No sorting happens here, so the verdict is whichever finding the caller placed first.
        /// With no findings, a fixed message is used instead.
        /// </summary>
        public string Verdict
        {
            get
            {
                if (Findings.Count == 0) return "本机侧未发现明显网络层问题，卡顿更可能来自服务端、对端设备或其他主机占带宽。";
                return Findings[0].Title;
            }
        }

        public string ToText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("网络卡顿诊断报告");
            sb.AppendLine("==================================================");
            // The generation time is taken at render time. Started defaults to when the report
            // object was constructed, and Seconds is set separately rather than derived from
            // Started.
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("版权：星桥网络工作室");
            sb.AppendLine("开始时间：" + Started.ToString("yyyy-MM-dd HH:mm:ss"));
            // N0 rounds to a whole number using the current culture; for example, 30.6 prints as
            // 31.
            sb.AppendLine("采样时长：" + Seconds.ToString("N0") + " 秒");
            sb.AppendLine("网卡：" + (Metrics.NicName.Length > 0 ? Metrics.NicName : "-") +
                          (Metrics.LinkMbps > 0 ? "（链路 " + Metrics.LinkMbps.ToString("N0") + " Mbps）" : ""));
            sb.AppendLine("网关：" + (Metrics.GatewayIp.Length > 0 ? Metrics.GatewayIp : "-") +
                          "   DNS：" + (Metrics.DnsServer.Length > 0 ? Metrics.DnsServer : "系统默认"));
            sb.AppendLine();
            sb.AppendLine("一、诊断结论");
            sb.AppendLine("--------------------------------------------------");
            sb.AppendLine("主因判断：" + Verdict);
            sb.AppendLine();
            if (Findings.Count == 0)
            {
                sb.AppendLine("未命中任何异常阈值，各项指标见第二节。");
            }
            else
            {
                // Numbering starts at 1 and follows the order of the Findings list.
                int n = 1;
                foreach (var f in Findings)
                {
                    sb.AppendLine((n++) + ". 【" + Theme.SeverityText(f.Severity) + "】" + f.Title);
                    sb.AppendLine("   证据：" + f.Evidence);
                    sb.AppendLine("   建议：" + f.Suggestion);
                    sb.AppendLine();
                }
            }
            sb.AppendLine("二、关键指标");
            sb.AppendLine("--------------------------------------------------");
            sb.AppendLine("到网关：平均 " + FormatMs(Metrics.GatewayRttAvg) + "，最大 " + FormatMs(Metrics.GatewayRttMax) +
                          "，抖动 " + Metrics.GatewayJitter.ToString("N1") + " ms，丢包 " + Metrics.GatewayLoss.ToString("N1") + "%");
            sb.AppendLine("到公网：平均 " + FormatMs(Metrics.InternetRttAvg) + "，最大 " + FormatMs(Metrics.InternetRttMax) +
                          "，抖动 " + Metrics.InternetJitter.ToString("N1") + " ms，丢包 " + Metrics.InternetLoss.ToString("N1") + "%");
            sb.AppendLine("TCP：数据包 " + Metrics.TcpDataPackets.ToString("N0") +
                          "，重传 " + Metrics.TcpRetrans.ToString("N0") + "（" + Metrics.TcpRetransPct.ToString("N1") + "%）" +
                          "，RST " + Metrics.TcpRst.ToString("N0"));
            sb.AppendLine("DNS：平均 " + FormatMs(Metrics.DnsAvgMs) + "，最大 " + FormatMs(Metrics.DnsMaxMs) +
                          "，失败 " + Metrics.DnsFailures + "/" + Metrics.DnsQueries);
            sb.AppendLine("本机流量（平均）：" + Metrics.LocalMbps.ToString("N2") + " Mbps" +
                          (Metrics.LinkMbps > 0 ? "（占链路 " + (Metrics.LocalMbps / Metrics.LinkMbps * 100).ToString("N1") + "%）" : ""));
            // Both the count and the percentage are printed as stored; neither is computed here.
            sb.AppendLine("广播/组播：" + Metrics.BroadcastCount + " 个/10 秒（约 " + Metrics.BroadcastPct.ToString("N1") + "%）");
            sb.AppendLine("网卡错误：收错 " + Metrics.NicInErrors + "，发错 " + Metrics.NicOutErrors +
                          "，收丢弃 " + Metrics.NicInDiscards + "，发丢弃 " + Metrics.NicOutDiscards);
            sb.AppendLine();
            sb.AppendLine("三、说明");
            sb.AppendLine("--------------------------------------------------");
            sb.AppendLine("1. 网关时延是判断「局域网内部是否卡」的关键：正常应 <5 ms 且抖动 <10 ms。");
            sb.AppendLine("2. 公网时延抖动明显大于网关时，问题多在出口/运营商，而不在局域网。");
            sb.AppendLine("3. 重传率高但带宽没跑满，通常是网线/水晶头/交换机端口/无线信号/双工协商问题。");
            sb.AppendLine("4. 本工具只看本机视角；若本机一切正常但全办公室都卡，需在交换机看端口流量或做镜像。");
            sb.AppendLine("5. 版权：星桥网络工作室");
            return sb.ToString();
        }

        private static string FormatMs(double value)
        {
            // Any negative value prints as "-". Zero is a real measurement and prints as "0.0 ms".
            return value < 0 ? "-" : (value.ToString("N1") + " ms");
        }
    }
}
