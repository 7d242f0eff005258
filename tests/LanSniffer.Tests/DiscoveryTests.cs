using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace LanSniffer.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// 定时审计（与主机发现按钮共用同一轮发现的代码）：程序在 A 里 --audit 2，B 有两个地址；之后 B 换 MAC、A 清缓存，
        /// 后来一轮写出的主机表带上 MAC 变化备注。审计本身不关窗口。
        /// </summary>
        [Fact]
        public void AuditWritesHostTableAndNotesMacChange()
        {
            var dir = AppRunner.NewTempDir();
            var hosts = Path.Combine(dir, "hosts.txt");
            try
            {
                using (var ns = new NetNs())
                {
                    ns.InB("ip addr add 10.77.0.3/24 dev vB");
                    // sysfs gives lowercase colon-separated MACs; the host table uses uppercase
                    // with dashes.
                    var mac = ns.InB("cat /sys/class/net/vB/address").Trim().Replace(':', '-').ToUpperInvariant();
                    using (var app = AppRunner.Start(ns.A, "--audit", "2", hosts))
                    {
                        try
                        {
                            // Both addresses of B must be listed with the old MAC before it
                            // changes, or the change note has nothing to compare against.
                            WaitFor(hosts, t => t.Contains("10.77.0.2\t" + mac) && t.Contains("10.77.0.3\t" + mac));
                            ns.InB("ip link set vB address 02:00:00:00:00:09");
                            // Flushing A's neighbour cache makes the next round learn B's new MAC
                            // instead of reusing the cached one.
                            AppRunner.Sh($"ip -n {ns.A} neigh flush all");
                            WaitFor(hosts, t => t.Contains("MAC 变化：" + mac + " → 02-00-00-00-00-09"));
                            // The audit must still be running after writing; only the finally
                            // block stops it.
                            Assert.False(app.HasExited);
                        }
                        finally
                        {
                            if (!app.HasExited) app.Kill();
                        }
                    }
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        // 每轮都整个重写文件：读到半截或读不到时稍后再读
        private static void WaitFor(string file, Func<string, bool> condition)
        {
            var clock = Stopwatch.StartNew();
            var text = "";
            // Polls for up to 60 s; on timeout the last text read goes into the failure message.
            while (clock.ElapsedMilliseconds < 60000)
            {
                try { text = File.ReadAllText(file); } catch (IOException) { }
                if (condition(text)) return;
                Thread.Sleep(300);
            }
            Assert.Fail("等待超时，" + file + " 内容：" + text);
        }
    }
}
