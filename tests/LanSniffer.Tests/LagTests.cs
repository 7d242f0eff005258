using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LanSniffer.Tests
{
    /// <summary>
    /// --lag 在命名空间 A 里运行，B 是网关、DNS（不应答）与公网探测地址，
    /// 探测地址经 LANSNIFFER_INTERNET_PROBE 指向 B，没有任何包离开这对 veth。
    /// </summary>
    public class LagTests
    {
        private static string[] RunLag(int seconds, string inB)
        {
            var dir = AppRunner.NewTempDir();
            var old = Environment.GetEnvironmentVariable("LANSNIFFER_INTERNET_PROBE");
            // Set before the app starts so the child process inherits it; the old value is
            // restored in finally.
            Environment.SetEnvironmentVariable("LANSNIFFER_INTERNET_PROBE", "10.77.0.2");
            try
            {
                var result = Path.Combine(dir, "lag.txt");
                using (var ns = new NetNs())
                {
                    // The command runs inside B before the lag run begins.
                    if (inB != null) ns.InB(inB);
                    // The timeout allows 30 s beyond the requested run length.
                    Assert.Equal(0, AppRunner.RunIn(ns.A, seconds * 1000 + 30000, "--lag", seconds.ToString(), result));
                }
                return File.ReadAllLines(result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANSNIFFER_INTERNET_PROBE", old);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void TimedLagWritesReportWithGatewaySamplesAndVerdict()
        {
            var lines = RunLag(6, null);
            Assert.Contains(lines, l => l.StartsWith("网关：10.77.0.2"));
            // "平均 -" in the gateway line would mean no gateway samples were taken.
            Assert.DoesNotContain("平均 -", lines.Single(l => l.StartsWith("到网关：")));
            Assert.True(lines.Single(l => l.StartsWith("主因判断：")).Length > "主因判断：".Length);
        }

        [Fact]
        public void GatewayDroppingPingsIsNamedInReport()
        {
            // 网关每隔一秒不回 ping（本内核没有 netem）
            var lines = RunLag(16, "for i in $(seq 1 20); do echo 1 > /proc/sys/net/ipv4/icmp_echo_ignore_all; sleep 1; " +
                                   "echo 0 > /proc/sys/net/ipv4/icmp_echo_ignore_all; sleep 1; done >/dev/null 2>&1 &");
            Assert.Contains(lines, l => l.Contains("到网关丢包"));
        }
    }
}
