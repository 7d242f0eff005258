using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// 启动被测程序的进程都会抢 Xvfb 与网络命名空间，逐个运行更稳
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanSniffer.Tests
{
    /// <summary>像用户那样启动 LanSniffer.exe（Windows 直接运行，其他系统走 stubs/run.sh 与 Mono）。</summary>
    internal static class AppRunner
    {
        public static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanSniffer.exe");

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "LanSniffer.csproj"))) dir = dir.Parent;
                // Walks up from the test output directory until it finds the folder holding
                // LanSniffer.csproj.
                return dir?.FullName ?? throw new InvalidOperationException("找不到仓库根目录");
            }
        }

        public static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "lansniffer-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>运行程序直到退出；超时则结束进程并判失败。返回退出码。</summary>
        public static int Run(int timeoutMs, params string[] args) => RunIn(null, timeoutMs, args);

        /// <summary>在给定网络命名空间内运行程序（null 表示本机命名空间）。</summary>
        public static int RunIn(string netns, int timeoutMs, params string[] args)
        {
            using var process = Start(netns, args);
            var output = new StringBuilder();
            // The two streams raise events on their own threads, so appends share one lock. End of
            // stream delivers null, which adds an empty line.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!process.WaitForExit(timeoutMs))
            {
                // Kill can throw if the process exited just after the timeout. That is ignored so
                // the TimeoutException still carries the output.
                try { process.Kill(); } catch { }
                throw new TimeoutException("程序未在 " + timeoutMs + " ms 内退出：" + string.Join(" ", args) + Environment.NewLine + output);
            }
            // The untimed WaitForExit waits for the asynchronous output handlers to finish, so no
            // output is lost.
            process.WaitForExit();
            return process.ExitCode;
        }

        public static Process Start(string netns, params string[] args)
        {
            var info = new ProcessStartInfo { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (IsWindows)
            {
                info.FileName = Exe;
                info.Arguments = Quote(args);
            }
            else
            {
                var script = Path.Combine(RepoRoot, "stubs", "run.sh");
                info.FileName = netns == null ? "bash" : "ip";
                // In a namespace the command becomes "ip netns exec <ns> bash run.sh args".
                // Outside one it is plain bash.
                info.Arguments = (netns == null ? "" : "netns exec " + netns + " bash ") + Quote(new[] { script }) + " " + Quote(args);
                // run.sh finds the program through LANSNIFFER_EXE.
                info.EnvironmentVariables["LANSNIFFER_EXE"] = Exe;
            }
            return Process.Start(info);
        }

        /// <summary>运行一条 shell 命令并返回输出（失败时抛出）。</summary>
        public static string Sh(string command, bool check = true)
        {
            var info = new ProcessStartInfo("sh", "-c " + Quote(new[] { command }))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var process = Process.Start(info);
            // stdout is drained asynchronously while stderr is read, so a full pipe cannot block
            // the child.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (check && process.ExitCode != 0) throw new InvalidOperationException(command + " 失败：" + stderr);
            return stdout.Result + stderr;
        }

        /// <summary>窗口里某类控件（递归）。</summary>
        public static System.Collections.Generic.IEnumerable<T> All<T>(System.Windows.Forms.Control parent) where T : System.Windows.Forms.Control
        {
            foreach (System.Windows.Forms.Control c in parent.Controls)
            {
                if (c is T t) yield return t;
                foreach (var inner in All<T>(c)) yield return inner;
            }
        }

        private static string Quote(string[] args)
        {
            var parts = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
                parts[i] = "\"" + args[i].Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            return string.Join(" ", parts);
        }
    }

    /// <summary>
    /// 测试自建的两个网络命名空间，用 veth 相连：程序在 A（10.77.0.1）里运行，B（10.77.0.2）扮演另一台主机与网关。
    /// 所有流量只在这对 veth 上，不碰本机真实网卡；Dispose 时删除。
    /// </summary>
    internal sealed class NetNs : IDisposable
    {
        public readonly string A, B;

        public NetNs()
        {
            var id = Guid.NewGuid().ToString("N").Substring(0, 6);
            A = "lsA" + id; B = "lsB" + id;
            try
            {
                AppRunner.Sh($"ip netns add {A} && ip netns add {B}");
                AppRunner.Sh($"ip link add vA{id} type veth peer name vB{id} && ip link set vA{id} netns {A} && ip link set vB{id} netns {B}");
                // The random suffix keeps the veth names unique while both ends sit in the root
                // namespace. Once moved, they are renamed to fixed vA and vB.
                AppRunner.Sh($"ip -n {A} link set vA{id} name vA && ip -n {B} link set vB{id} name vB");
                AppRunner.Sh($"ip -n {A} addr add 10.77.0.1/24 dev vA && ip -n {B} addr add 10.77.0.2/24 dev vB");
                AppRunner.Sh($"ip -n {A} link set vA up && ip -n {B} link set vB up && ip -n {A} link set lo up && ip -n {B} link set lo up");
                AppRunner.Sh($"ip -n {A} route add default via 10.77.0.2");
                // ip netns exec shows /etc/netns/<name>/resolv.conf in place of /etc/resolv.conf,
                // so DNS inside A goes to B.
                AppRunner.Sh($"mkdir -p /etc/netns/{A} && echo 'nameserver 10.77.0.2' > /etc/netns/{A}/resolv.conf");
            }
            catch
            {
                // Removes whatever was already created before the failure is passed on.
                Dispose();
                throw;
            }
        }

        /// <summary>在 B 里运行一条 shell 命令。</summary>
        public string InB(string command, bool check = true) => AppRunner.Sh($"ip netns exec {B} sh -c '{command}'", check);

        public void Dispose()
        {
            // Processes left in the namespaces are killed before deletion. check is false so
            // cleanup continues after a partial setup.
            AppRunner.Sh($"ip netns pids {A} | xargs -r kill; ip netns pids {B} | xargs -r kill", false);
            AppRunner.Sh($"ip netns del {A}; ip netns del {B}; rm -rf /etc/netns/{A}", false);
        }
    }
}
