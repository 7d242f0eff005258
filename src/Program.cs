/*
 * Entry point that picks either a headless diagnostic mode or the WinForms main window, based on
 * the first command-line argument. The --selftest, --arpsweep, --makepcap, --pcaptest and
 * --capturetest modes each do their work, write a UTF-8 file with BOM and end the process through
 * Environment.Exit, so the exit code reaches the caller. Any other argument list is scanned for
 * option/value pairs, which are passed straight into the MainForm constructor. Exceptions from the
 * UI thread, from other threads and from building or running the form all go to LogFatal.
 */
namespace LanSniffer;

using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;

/// <summary>提权能力探测：不用反射调内部成员，直接走 advapi32 的 P/Invoke。</summary>
internal static class ElevationProbe
{
    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, int access, out nint token);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int infoLength, out int returnLength);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    /// <summary>进程令牌是否为已提升权限（与 UAC 清单无关的真实状态）。</summary>
    public static bool IsElevated()
    {
        // TOKEN_QUERY is the access right needed to read token information. TokenElevation selects
        // an information class whose single field is a 32-bit flag, which is why the out parameter
        // is an int and the length is sizeof(int).
        const int TOKEN_QUERY = 0x0008;
        const int TokenElevation = 20;
        // Failing to open the token is reported as not elevated rather than thrown, so the
        // diagnostic line always gets a value.
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, out var token)) return false;
        // Because of short-circuiting, the flag is only examined when the call succeeded. A flag
        // of 1 gives true, and any failed call gives false.
        return GetTokenInformation(token, TokenElevation, out int elevated, sizeof(int), out _) && elevated != 0;
    }
}

internal static class Program
{
    /// <summary>
    /// The WinForms UI thread and MessageBox need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // The handlers are attached before any mode runs, so exceptions from the message loop and
        // from other threads reach LogFatal. ExceptionObject may not be an Exception; in that case
        // the cast yields null and LogFatal returns early.
        Application.ThreadException += (_, e) => LogFatal(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogFatal(e.ExceptionObject as Exception);

        // Normalised so that the Length checks and scans below never dereference null.
        args ??= Array.Empty<string>();

        // 自检模式在无界面环境运行，调用方靠退出码和日志判断结果
        if (args.Length > 0 && args[0].Equals("--selftest", StringComparison.OrdinalIgnoreCase))
        {
            // The report path is optional. Without it, the report goes to the temp directory.
            var output = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "lansniffer-selftest.txt");
            int exitCode;
            try { exitCode = SelfTest.Run(output); }
            catch (Exception ex)
            {
                // Exit code 2 marks a crash of the self-test itself. SelfTest.Run returns 1 when
                // individual checks fail.
                exitCode = 2;
                // Writing the exception text is best effort. A write failure is swallowed so that
                // the exit code is still delivered.
                try { File.WriteAllText(output, "自检异常：" + ex, new System.Text.UTF8Encoding(true)); } catch { }
            }
            Environment.Exit(exitCode);
            return;
        }

        // 主机发现诊断：--arpsweep <网卡IP> <结果文件>（无界面）
        if (args.Length > 2 && args[0].Equals("--arpsweep", StringComparison.OrdinalIgnoreCase))
        {
            // Runs the sweep from the adapter address in args[1], seeded with the current ARP
            // table. The output is a devices count followed by one tab-separated line per host.
            var found = ArpSweep.Run(args[1], 300, ArpTable.Snapshot());
            var lines = new System.Collections.Generic.List<string> { "devices=" + found.Count };
            foreach (var h in found) lines.Add(h.Ip + "\t" + h.Mac + "\t" + h.Vendor + "\t" + h.Note);
            File.WriteAllText(args[2], string.Join(Environment.NewLine, lines) + Environment.NewLine, new System.Text.UTF8Encoding(true));
            Environment.Exit(0);
            return;
        }

        // 生成验收用的示例 pcap：--makepcap <输出文件>
        if (args.Length > 1 && args[0].Equals("--makepcap", StringComparison.OrdinalIgnoreCase))
        {
            // Writes the sample capture to args[1] and exits with 0.
            SampleCapture.Write(args[1]);
            Environment.Exit(0);
            return;
        }

        // pcap 加载诊断：--pcaptest <文件> <结果文件>
        if (args.Length > 2 && args[0].Equals("--pcaptest", StringComparison.OrdinalIgnoreCase))
        {
            // A fixed local-address list and gateway are used instead of anything derived from the
            // loaded capture.
            var analyzer = new Analyzer(new[] { "192.168.1.100" }, "192.168.1.1");
            long count = 0;
            // Each decoded record is fed to the analyzer as the file is read. The count tallies
            // callbacks so that "decoded" can be compared with the file's own packet count, which
            // may differ.
            var summary = PcapFile.Load(args[1], record => { analyzer.Ingest(record); count++; });
            analyzer.Tick(DateTime.Now);
            var snap = analyzer.Snapshot();
            // "types" lists each anomaly type once and in sorted order, so runs over the same file
            // produce comparable lines.
            var lines = new System.Collections.Generic.List<string>
            {
                "format=" + summary.Format,
                "link=" + summary.LinkType,
                "packets=" + summary.Packets,
                "decoded=" + count,
                "hosts=" + snap.Hosts.Count,
                "anomalies=" + snap.Anomalies.Count,
                "types=" + string.Join(",", snap.Anomalies.Select(a => a.Type).Distinct().OrderBy(t => t)),
                "health=" + snap.HealthScore,
            };
            File.WriteAllText(args[2], string.Join(Environment.NewLine, lines) + Environment.NewLine, new System.Text.UTF8Encoding(true));
            Environment.Exit(0);
            return;
        }

        // 实时抓包诊断：--capturetest <结果文件>
        if (args.Length > 1 && args[0].Equals("--capturetest", StringComparison.OrdinalIgnoreCase))
        {
            var file = args[1];
            var report = new System.Collections.Generic.List<string>();
            // Group membership, token elevation and bitness are all recorded, so a failed capture
            // can be traced to privileges or process architecture.
            report.Add("admin=" + LiveCapture.IsAdministrator());
            report.Add("user=" + WindowsIdentity.GetCurrent().Name);
            report.Add("elevated=" + ElevationProbe.IsElevated());
            report.Add("x64=" + Environment.Is64BitProcess);
            // 先探测能否创建原始套接字句柄（不绑定、不接收），分离提权与收包问题
            try
            {
                // The handle value is logged only as evidence that the socket exists. The using
                // disposes it at the end of the try block, before the capture below starts.
                using var probe = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Raw, System.Net.Sockets.ProtocolType.IP);
                report.Add("raw-socket=ok handle=" + probe.Handle);
            }
            catch (Exception ex) { report.Add("raw-socket=failed " + ex.Message); }
            var interfaces = InterfaceList.Get();
            report.Add("interfaces=" + interfaces.Count);
            foreach (var itf in interfaces)
            {
                report.Add("  " + itf.Name + " " + itf.Address + " up=" + itf.IsUp);
            }
            // Only the first interface in list order that reports up is tested.
            var target = interfaces.FirstOrDefault(i => i.IsUp);
            if (target == null)
            {
                report.Add("error=no-up-interface");
            }
            else
            {
                report.Add("capture-on=" + target.Name + " " + target.Address);
                using var cap = new LiveCapture();
                long count = 0;
                // The callback may run on another thread, so the counter uses Interlocked for both
                // the increment and the later read.
                cap.OnPacket = (pkt, raw) => System.Threading.Interlocked.Increment(ref count);
                bool ok = cap.Start(target.Address, out var error);
                report.Add("start=" + ok + " error=" + error);
                if (ok)
                {
                    // Captures for a fixed six seconds. The report then sets Received beside the
                    // number of OnPacket calls and the dropped count.
                    System.Threading.Thread.Sleep(6000);
                    cap.Stop();
                    report.Add("packets=" + cap.Received + " callback=" + System.Threading.Interlocked.Read(ref count) + " dropped=" + cap.Dropped);
                }
            }
            // The process exits 0 even if the capture failed. Only the file content shows the
            // outcome.
            try { File.WriteAllText(file, string.Join(Environment.NewLine, report) + Environment.NewLine, new System.Text.UTF8Encoding(true)); }
            catch { }
            Environment.Exit(0);
            return;
        }

        // From here on, the arguments configure the interactive window. The --demo and --hold
        // flags may appear anywhere in the list.
        var demo = args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase));
        int initialTab = -1;
        // Option scans stop one short of the end because each option needs a following value. A
        // later occurrence overwrites an earlier one. A non-numeric value makes TryParse store 0,
        // so "--tab x" replaces the -1 default with 0.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--tab", StringComparison.OrdinalIgnoreCase)) int.TryParse(args[i + 1], out initialTab);
        }
        // 自动化实操：--capture <秒数> [文件] 进入界面后自动开始抓包
        int captureSeconds = 0;
        string captureFile = null;
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--capture", StringComparison.OrdinalIgnoreCase))
            {
                // The file after the seconds is optional. The i + 2 < args.Length guard prevents
                // reading past the end when the option occupies the last two positions.
                int.TryParse(args[i + 1], out captureSeconds);
                if (i + 2 < args.Length) captureFile = args[i + 2];
            }
        }
        string pcap = null;
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--pcap", StringComparison.OrdinalIgnoreCase)) pcap = args[i + 1];
        }
        // --audit <周期秒> [结果文件]
        int auditSeconds = 0;
        string auditResult = null;
        for (int i = 0; i < args.Length - 1; i++)
        {
            // Same pattern as --capture: seconds first, then an optional result path.
            if (args[i].Equals("--audit", StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(args[i + 1], out auditSeconds);
                if (i + 2 < args.Length) auditResult = args[i + 2];
            }
        }
        string shotFile = null;
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--shot", StringComparison.OrdinalIgnoreCase)) shotFile = args[i + 1];
        }
        bool holdScreen = args.Any(a => a.Equals("--hold", StringComparison.OrdinalIgnoreCase));
        int shotDelay = 0;
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--shotdelay", StringComparison.OrdinalIgnoreCase)) int.TryParse(args[i + 1], out shotDelay);
        }
        // --lag <秒数> [结果文件]
        int lagSeconds = 0;
        string lagResult = null;
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals("--lag", StringComparison.OrdinalIgnoreCase))
            {
                int.TryParse(args[i + 1], out lagSeconds);
                if (i + 2 < args.Length) lagResult = args[i + 2];
            }
        }

        try
        {
            // Values are passed by position, so this order must match the MainForm constructor.
            // The using disposes the form once the message loop ends.
            using var form = new MainForm(demo, pcap, initialTab, captureSeconds, captureFile, auditSeconds, auditResult, shotFile, lagSeconds, lagResult, holdScreen, shotDelay);
            Application.Run(form);
        }
        catch (Exception ex)
        {
            // Failures while constructing or running the form are logged and shown here, through
            // the same path as the event handlers.
            LogFatal(ex);
        }
    }

    /// <summary>
    /// Appends a timestamped entry to error.log and then shows a dialog. Each step is wrapped
    /// separately, so a failed write still lets the dialog appear, and a failed dialog cannot throw
    /// out of an exception handler.
    /// </summary>
    private static void LogFatal(Exception ex)
    {
        // Null arrives when UnhandledException carries an object that is not an Exception.
        if (ex == null) return;
        try
        {
            // The log directory setting is expanded for environment variables both here and in the
            // dialog text, so both show the same path.
            var dir = Environment.ExpandEnvironmentVariables(AppInfo.LogDirectory);
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}{Environment.NewLine}", System.Text.Encoding.UTF8);
        }
        catch { }
        try
        {
            MessageBox.Show($"程序遇到错误：{ex.Message}{Environment.NewLine}{Environment.NewLine}详细信息已写入：{Environment.ExpandEnvironmentVariables(AppInfo.LogDirectory)}\\error.log",
                AppInfo.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch { }
    }
}
