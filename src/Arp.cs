// ============================================================================
// Arp.cs —— 本机 ARP 表、MAC 厂商识别与局域网主机发现。
// 主机发现的做法：并发 ping 网卡所在 /24 的每个地址，让系统把应答者
// 写进 ARP 缓存，再读 `arp -a` 取得 IP 与 MAC 的对应关系。
// ============================================================================
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;

namespace LanSniffer
{
    /// <summary>主机发现找到的一台设备。</summary>
    public sealed class DiscoveredHost
    {
        public string Ip { get; set; } = "";
        public string Mac { get; set; } = "";
        public string Vendor { get; set; } = "";
        public string Note { get; set; } = "";
    }

    public static class ArpTable
    {
        /// <summary>
        /// 常见局域网设备厂商的 OUI（MAC 前三字节），每条都与 IEEE 的 OUI 登记核对过。
        /// </summary>
        private static readonly Dictionary<string, string> Ouis = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "B4-0F-3B", "Tenda" },
            { "3C-46-D8", "TP-Link" },
            { "D0-37-45", "TP-Link" },
            { "00-E0-FC", "Huawei" },
            { "48-46-FB", "Huawei" },
            { "00-0F-E2", "H3C" },
            { "00-74-9C", "Ruijie" },
            { "00-19-C6", "ZTE" },
            { "28-6C-07", "Xiaomi" },
            { "64-09-80", "Xiaomi" },
            { "00-1B-54", "Cisco" },
            { "00-1B-21", "Intel" },
            { "00-E0-4C", "Realtek" },
            { "00-03-93", "Apple" },
            { "F0-18-98", "Apple" },
            { "00-16-32", "Samsung" },
            { "00-14-22", "Dell" },
            { "3C-D9-2B", "HP" },
            { "10-C5-95", "Lenovo" },
            { "00-50-56", "VMware" },
            { "00-0C-29", "VMware" },
            { "B8-27-EB", "Raspberry Pi" },
            { "DC-A6-32", "Raspberry Pi" },
        };

        /// <summary>
        /// 一个模式读两种布局：Windows 的 "  192.168.1.1   b4-0f-3b-11-22-33   动态"
        /// 与 net-tools 的 "? (10.77.0.2) at be:3c:fb:13:64:0b [ether] on vA"；&lt;incomplete&gt; 不匹配。
        /// </summary>
        private static readonly Regex Entry = new Regex(
            @"(?<![\d.])(\d{1,3}(?:\.\d{1,3}){3})\)?\s+(?:at\s+)?([0-9A-Fa-f]{2}(?:[-:][0-9A-Fa-f]{2}){5})\b",
            RegexOptions.Compiled);

        /// <summary>MAC（'-' 或 ':' 分隔，大小写不限）对应的厂商；未知或为空返回 ""。</summary>
        public static string Vendor(string mac)
        {
            if (string.IsNullOrEmpty(mac) || mac.Length < 8) return "";
            var prefix = mac.Substring(0, 8).Replace(':', '-').ToUpperInvariant();
            return Ouis.TryGetValue(prefix, out var name) ? name : "";
        }

        /// <summary>系统 ARP 缓存：IP → MAC（AA-BB-CC-DD-EE-FF）。没有 arp 程序或运行失败时为空表。</summary>
        public static Dictionary<string, string> Snapshot()
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            string output;
            try
            {
                // net-tools 的 arp -a 会为每条记录反查主机名（DNS 查询），-n 关掉它；Windows 的 arp 本就不反查
                var info = new ProcessStartInfo("arp", Environment.OSVersion.Platform == PlatformID.Win32NT ? "-a" : "-a -n")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(info))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
            }
            catch { return table; }

            foreach (Match m in Entry.Matches(output))
            {
                var mac = m.Groups[2].Value.Replace(':', '-').ToUpperInvariant();
                // 广播、组播（首字节最低位为 1）与全零地址不是真实主机
                if (mac == "00-00-00-00-00-00" || (Convert.ToByte(mac.Substring(0, 2), 16) & 1) != 0) continue;
                table[m.Groups[1].Value] = mac;
            }
            return table;
        }
    }

    public static class ArpSweep
    {
        /// <summary>
        /// 并发 ping 网卡所在 /24 的其他地址（超时 timeoutMs），再读 ARP 缓存；返回应答或在缓存中的主机，按地址排序。
        /// known 是扫描前的 ARP 缓存，MAC 与之不同的主机在 Note 里写明新旧 MAC。
        /// </summary>
        public static List<DiscoveredHost> Run(string adapterIp, int timeoutMs, Dictionary<string, string> known)
        {
            var result = new List<DiscoveredHost>();
            if (!IPAddress.TryParse(adapterIp, out var address) || address.GetAddressBytes().Length != 4) return result;
            var self = address.ToString();
            var prefix = self.Substring(0, self.LastIndexOf('.') + 1);

            var targets = Enumerable.Range(1, 254).Select(i => prefix + i).Where(ip => ip != self).ToList();
            var found = new HashSet<string>(StringComparer.Ordinal);
            // 每个地址一个线程同时 ping（线程池扩容太慢，两百多个阻塞的 ping 要排队十几秒）。
            // 没应答的再 ping 一轮：Mono 在 Linux 上每个 Ping 开一个原始 ICMP 套接字，每个套接字都收到
            // 全部 ICMP 报文，几百个应答同时到达时个别套接字的缓冲区会溢出而丢掉自己的应答
            for (int round = 0; round < 2; round++)
            {
                var workers = targets.Where(ip => !found.Contains(ip)).Select(ip => new Thread(() =>
                {
                    if (Answers(ip, timeoutMs)) lock (found) found.Add(ip);
                }) { IsBackground = true }).ToList();
                workers.ForEach(w => w.Start());
                workers.ForEach(w => w.Join());
            }

            var cache = ArpTable.Snapshot();
            foreach (var ip in cache.Keys)
            {
                if (ip.StartsWith(prefix, StringComparison.Ordinal) && ip != self) found.Add(ip);
            }

            foreach (var ip in found.OrderBy(ip => int.Parse(ip.Substring(prefix.Length))))
            {
                cache.TryGetValue(ip, out var mac);
                mac = mac ?? "";
                var note = "";
                if (mac.Length > 0 && known != null && known.TryGetValue(ip, out var old) && old.Length > 0 && old != mac)
                    note = "MAC 变化：" + old + " → " + mac;
                result.Add(new DiscoveredHost { Ip = ip, Mac = mac, Vendor = ArpTable.Vendor(mac), Note = note });
            }
            return result;
        }

        private static bool Answers(string ip, int timeoutMs)
        {
            try
            {
                using (var ping = new Ping())
                {
                    return ping.Send(ip, timeoutMs).Status == IPStatus.Success;
                }
            }
            catch { return false; }
        }
    }
}
