using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LanSniffer.Tests
{
    /// <summary>主窗口：在 Xvfb 下像用户那样启动，必要时在测试进程里直接建窗口按按钮。</summary>
    public class WindowTests
    {
        // 截图里某种颜色的像素数（用来认出按级别上色的异常行）
        internal static int CountPixels(string png, Color color)
        {
            using (var bmp = new Bitmap(png))
            {
                int n = 0;
                // Samples every second pixel in both directions, so counts are about a quarter of
                // the true area. The 50 and 500 thresholds are in sampled pixels.
                for (int y = 0; y < bmp.Height; y += 2)
                    for (int x = 0; x < bmp.Width; x += 2)
                        if (bmp.GetPixel(x, y).ToArgb() == color.ToArgb()) n++;
                return n;
            }
        }

        private static void InTempDir(Action<string> body)
        {
            var dir = AppRunner.NewTempDir();
            try { body(dir); }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void WindowOpensOnChosenTabAndClosesAfterShot()
        {
            InTempDir(dir =>
            {
                var png = Path.Combine(dir, "a.png");
                Assert.Equal(0, AppRunner.Run(60000, "--tab", "3", "--shot", png));
                // The window must be at least 900×560.
                using (var bmp = new Bitmap(png)) Assert.True(bmp.Width >= 900 && bmp.Height >= 560);
            });
        }

        [Fact]
        public void DemoFillsAnomalyTabWithSeverityColours()
        {
            InTempDir(dir =>
            {
                var png = Path.Combine(dir, "a.png");
                Assert.Equal(0, AppRunner.Run(60000, "--demo", "--tab", "4", "--shot", png));
                Assert.True(CountPixels(png, Theme.SevHigh) > 50);
                Assert.True(CountPixels(png, Theme.DangerSoft) > 500);
            });
        }

        [Fact]
        public void PcapFileIsAnalyzedAndBadFileLeavesWindowUsable()
        {
            InTempDir(dir =>
            {
                var pcap = Path.Combine(dir, "s.pcap");
                var bad = Path.Combine(dir, "bad.pcap");
                var good = Path.Combine(dir, "good.png");
                var broken = Path.Combine(dir, "bad.png");
                File.WriteAllText(bad, "not a capture");
                Assert.Equal(0, AppRunner.Run(60000, "--makepcap", pcap));
                Assert.Equal(0, AppRunner.Run(60000, "--pcap", pcap, "--tab", "4", "--shot", good));
                Assert.True(CountPixels(good, Theme.SevHigh) > 50);
                Assert.Equal(0, AppRunner.Run(60000, "--pcap", bad, "--tab", "4", "--shot", broken));
                // A bad file must draw no high-severity rows, yet the process still exits with 0.
                Assert.Equal(0, CountPixels(broken, Theme.SevHigh));

                // 错误写在状态栏里，窗口照常可用
                using (var form = new MainForm(false, bad, -1, 0, null, 0, null, null, 0, null, false, 0))
                {
                    form.Show();
                    // Lets the load and layout run before the label is read.
                    Application.DoEvents();
                    Assert.Contains("无法读取", StatusText(form));
                    form.Close();
                }
            });
        }

        [Fact]
        public void SaveReportButtonWritesReportUnderLocalAppData()
        {
            var old = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            InTempDir(dir =>
            {
                // The report folder comes from LOCALAPPDATA, so it is redirected before the form
                // is created.
                Environment.SetEnvironmentVariable("LOCALAPPDATA", dir);
                try
                {
                    using (var form = new MainForm(true, null, 6, 0, null, 0, null, null, 0, null, false, 0))
                    {
                        form.Show();
                        Application.DoEvents();
                        AppRunner.All<Button>(form).Single(b => b.Text == "保存报告").PerformClick();
                        Application.DoEvents();
                        // Exactly one report under LanSniffer; a second file fails Single.
                        var report = Directory.GetFiles(Path.Combine(dir, "LanSniffer"), "*.txt").Single();
                        var text = File.ReadAllText(report);
                        Assert.Contains("健康评分", text);
                        Assert.Contains("数据来源：演示数据", text);
                        Assert.Contains(Path.GetFileName(report), StatusText(form));
                        Assert.Contains("健康评分", AppRunner.All<TextBox>(form).Single(t => t.Text.StartsWith("局域网抓包分析报告")).Text);
                        form.Close();
                    }
                }
                finally { Environment.SetEnvironmentVariable("LOCALAPPDATA", old); }
            });
        }

        [Fact]
        public void ShotWaitsForDelayAndHoldKeepsWindowOpen()
        {
            InTempDir(dir =>
            {
                var png = Path.Combine(dir, "a.png");
                var clock = Stopwatch.StartNew();
                using (var process = AppRunner.Start(null, "--demo", "--shot", png, "--shotdelay", "3000", "--hold"))
                {
                    try
                    {
                        while (!File.Exists(png) && clock.ElapsedMilliseconds < 60000) Thread.Sleep(100);
                        Assert.True(File.Exists(png));
                        // The shot must not be taken before the 3000 ms delay.
                        Assert.True(clock.ElapsedMilliseconds >= 3000);
                        // With --hold the process must still be running 4 s after the shot.
                        Assert.False(process.WaitForExit(4000));
                    }
                    finally
                    {
                        if (!process.HasExited) process.Kill();
                    }
                }
            });
        }

        private static string StatusText(Form form)
        {
            // The status label is found by its "来源：" prefix; exactly one label must match.
            return AppRunner.All<Label>(form).Single(l => l.Text.StartsWith("来源：")).Text;
        }

    }
}
