using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace LanSniffer.Tests
{
    public class CaptureTests
    {
        /// <summary>--capturetest 在命名空间 A 里抓包，B 持续 ping A。</summary>
        [Fact]
        public void CaptureTestReportsElevationAndReceivesPackets()
        {
            var dir = AppRunner.NewTempDir();
            var output = Path.Combine(dir, "r.txt");
            try
            {
                using (var ns = new NetNs())
                {
                    // The trailing & backgrounds ping so InB returns. 40 pings 0.2 s apart give
                    // about 8 s of traffic.
                    ns.InB("ping -i 0.2 -c 40 10.77.0.1 >/dev/null 2>&1 &");
                    Assert.Equal(0, AppRunner.RunIn(ns.A, 60000, "--capturetest", output));
                }
                var lines = File.ReadAllLines(output);
                Assert.Contains("admin=True", lines);
                Assert.Contains("elevated=True", lines);
                Assert.Contains(lines, l => l.StartsWith("raw-socket=ok"));
                Assert.Contains("capture-on=vA 10.77.0.1", lines);
                Assert.Contains(lines, l => l.StartsWith("start=True"));
                // 收到的是完整 IPv4 包：既有计数，也能被解码送进回调
                var m = Regex.Match(lines.Single(l => l.StartsWith("packets=")), @"^packets=(\d+) callback=(\d+)");
                Assert.True(long.Parse(m.Groups[1].Value) > 0, "packets=0");
                Assert.True(long.Parse(m.Groups[2].Value) > 0, "callback=0");
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// --capture 在命名空间 A 里抓 7 秒，B 向 A 发带 Basic 口令的 HTTP 请求。窗口实时分析出明文凭据
        /// （异常页截图里有高危红色行），写出的是原始 IP pcap（导出按钮用同一写法）。
        /// </summary>
        [Fact]
        public void TimedCaptureWritesRawIpPcapOfTheTraffic()
        {
            var dir = AppRunner.NewTempDir();
            var cap = Path.Combine(dir, "cap.pcap");
            var result = Path.Combine(dir, "r.txt");
            var png = Path.Combine(dir, "live.png");
            try
            {
                using (var ns = new NetNs())
                {
                    // The HTTP server is started in the background inside A so the program has a
                    // peer to capture.
                    AppRunner.Sh($"ip netns exec {ns.A} sh -c 'python3 -m http.server 80 --bind 10.77.0.1 </dev/null >/dev/null 2>&1 &'");
                    using (var app = AppRunner.Start(ns.A, "--tab", "4", "--shot", png, "--shotdelay", "5000", "--capture", "7", cap))
                    {
                        // 程序何时开始抓包不确定：每秒发一次请求，直到它自己退出
                        var clock = Stopwatch.StartNew();
                        while (!app.WaitForExit(1000))
                        {
                            // Bounds the loop at 60 s in case --capture never exits.
                            if (clock.ElapsedMilliseconds > 60000) { app.Kill(); Assert.Fail("--capture 7 未自行结束"); }
                            // check is false because a request fails while the server or capture
                            // is not ready yet.
                            ns.InB("printf \"GET / HTTP/1.1\\r\\nHost: t\\r\\nAuthorization: Basic dTpw\\r\\n\\r\\n\" | nc -w1 10.77.0.1 80", false);
                        }
                        Assert.Equal(0, app.ExitCode);
                    }
                }
                // More than 50 pixels in the high-severity colour count as a red high-risk row in
                // the screenshot.
                Assert.True(WindowTests.CountPixels(png, Theme.SevHigh) > 50, "实时抓包未在异常页显示高危异常");
                Assert.Equal(0, AppRunner.Run(60000, "--pcaptest", cap, result));
                var lines = File.ReadAllLines(result);
                Assert.StartsWith("link=原始 IP", lines.Single(l => l.StartsWith("link=")));
                Assert.True(int.Parse(lines.Single(l => l.StartsWith("decoded=")).Substring(8)) > 0);
                Assert.Contains("cleartext-cred", lines.Single(l => l.StartsWith("types=")));
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// 开始抓包按钮的出错路径：测试进程没有载入替身，SIO_RCVALL 在 Linux 上失败。按下开始抓包后
        /// 弹出错误框、状态栏写明原因，窗口照常可用。有替身的真实抓包由上面的 --capture 覆盖。
        /// </summary>
        [Fact]
        public void CaptureButtonReportsFailedStartAndWindowStaysUsable()
        {
            using (var form = new MainForm(false, null, -1, 0, null, 0, null, null, 0, null, false, 0))
            using (var closer = new Timer { Interval = 200 })
            {
                var dialogs = new List<string>();
                // PerformClick blocks while the error dialog is modal. The dialog's own message
                // loop still runs this timer, which records and closes every other form.
                closer.Tick += (s, e) =>
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) { dialogs.Add(f.Text); f.Close(); }
                };
                form.Show();
                Application.DoEvents();
                closer.Start();
                var button = AppRunner.All<Button>(form).Single(b => b.Text == "开始抓包");
                button.PerformClick();
                closer.Stop();
                Assert.Contains(AppInfo.Title, dialogs);
                // The label stays "开始抓包", so the capture did not start.
                Assert.Equal("开始抓包", button.Text);
                Assert.Contains("抓包", AppRunner.All<Label>(form).Single(l => l.Text.StartsWith("来源：")).Text);
                form.Close();
            }
        }

    }
}
