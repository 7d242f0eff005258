using System;
using System.Collections.Generic;

namespace LanSniffer
{
    /// <summary>
    /// Values rise with seriousness, from Info up to High.
    /// </summary>
    public enum Severity { Info = 0, Low = 1, Medium = 2, High = 3 }

    public enum Proto { Other = 0, Arp = 1, Tcp = 2, Udp = 3, Icmp = 4, Igmp = 5 }

    // ------------------------------------------------------------------
    // 一台主机的统计
    // ------------------------------------------------------------------
    public sealed class HostStat
    {
        public string Ip { get; set; } = "";
        public string Mac { get; set; } = "";
        public string Vendor { get; set; } = "";
        public string HostName { get; set; } = "";
        public long Packets { get; set; }
        public long Bytes { get; set; }
        public long Sent { get; set; }
        public long Recv { get; set; }
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        public bool IsLocal { get; set; }
        public bool IsGateway { get; set; }
        public int SynCount { get; set; }
        public int RstCount { get; set; }
        public int IcmpCount { get; set; }
        public int DnsCount { get; set; }
        public int DnsFailCount { get; set; }
        public int Risk { get; set; }
        public int MinTtl { get; set; } = 256;          // 大于任何 TTL，表示尚未见到
        public HashSet<int> Ports { get; } = new HashSet<int>();
        public HashSet<int> OpenPorts { get; } = new HashSet<int>();
        public HashSet<string> Peers { get; } = new HashSet<string>(StringComparer.Ordinal);
        public List<string> Notes { get; } = new List<string>();

        /// <summary>同一备注只记一次（分析器每次评估都会调用）。</summary>
        public void Note(string text)
        {
            if (!Notes.Contains(text)) Notes.Add(text);
        }

        // 按初始 TTL 推测系统：64 及以下 Linux/Unix，128 及以下 Windows，更大为网络设备
        public string OsGuess
        {
            get
            {
                if (MinTtl > 255) return "";
                if (MinTtl <= 64) return "Linux/Unix";
                if (MinTtl <= 128) return "Windows";
                return "网络设备";
            }
        }

        public string Role { get { return IsLocal ? "本机" : IsGateway ? "网关" : "主机"; } }
    }

    // ------------------------------------------------------------------
    // 一条会话（两端按 IP 排序，A→B 与 B→A 合并）
    // ------------------------------------------------------------------
    public sealed class Conversation
    {
        public string Key { get; set; } = "";
        public string A { get; set; } = "";
        public string B { get; set; } = "";
        public int APort { get; set; }
        public int BPort { get; set; }
        public Proto Proto { get; set; }
        public long Packets { get; set; }
        public long ABytes { get; set; }
        public long BBytes { get; set; }
        public DateTime First { get; set; }
        public DateTime Last { get; set; }
        public string Service { get; set; } = "";

        // TCP 质量（仅 TCP 会话由快照填入）
        public double RttMs { get; set; } = -1;
        public int Retrans { get; set; }
        public int RstCount { get; set; }
        public int DataPackets { get; set; }
        public string TcpState { get; set; } = "";

        public long Bytes { get { return ABytes + BBytes; } }
        public double RetransRate { get { return DataPackets > 0 ? Retrans * 100.0 / DataPackets : 0; } }
        public string RttText { get { return RttMs < 0 ? "-" : RttMs.ToString("N1") + " ms"; } }
        public string Display { get { return (APort > 0 ? A + ":" + APort : A) + " ⇄ " + (BPort > 0 ? B + ":" + BPort : B); } }
    }

    // ------------------------------------------------------------------
    // 一条异常（按类型 + 对象合并）
    // ------------------------------------------------------------------
    public sealed class Anomaly
    {
        public string Id { get; set; } = "";
        public string Type { get; set; } = "";
        public Severity Severity { get; set; }
        public string Subject { get; set; } = "";
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public string Suggestion { get; set; } = "";
        public string Evidence { get; set; } = "";
        public int Count { get; set; } = 1;
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
    }

    public sealed class TimePoint
    {
        public DateTime Time { get; set; }
        public double Pps { get; set; }
        public double Bps { get; set; }
    }

    // 分析引擎某一时刻的完整快照（全部为副本）
    public sealed class AnalysisSnapshot
    {
        public DateTime StartedAt { get; set; }
        public long TotalPackets { get; set; }
        public long TotalBytes { get; set; }
        public double PacketsPerSecond { get; set; }
        public double BytesPerSecond { get; set; }
        public double WindowSeconds { get; set; }
        public Dictionary<Proto, long> ProtoPackets { get; set; } = new Dictionary<Proto, long>();
        public Dictionary<Proto, long> ProtoBytes { get; set; } = new Dictionary<Proto, long>();
        public List<HostStat> Hosts { get; set; } = new List<HostStat>();
        public List<Conversation> Conversations { get; set; } = new List<Conversation>();
        public List<Anomaly> Anomalies { get; set; } = new List<Anomaly>();
        public Dictionary<string, long> PortHits { get; set; } = new Dictionary<string, long>();
        public Dictionary<string, long> Talkers { get; set; } = new Dictionary<string, long>();
        public int HealthScore { get; set; }
        public Dictionary<string, string> ArpBindings { get; set; } = new Dictionary<string, string>();
        public List<string> Sights { get; set; } = new List<string>();
    }

    // 主机发现得到的 IP/MAC 绑定变化
    public sealed class ArpBindingChange
    {
        public string Ip { get; set; } = "";
        public string NewMac { get; set; } = "";
        public DateTime Time { get; set; } = DateTime.Now;
    }
}
