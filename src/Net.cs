// ============================================================================
// Net.cs —— 网卡枚举与实时原始套接字抓包。
// 这是工具的网络底座：不依赖 WinPcap/Npcap，只用系统自带的原始套接字
// + SIO_RCVALL，直接在本机 IP 层抓到经过本网卡的所有 IP 包。
// 必须以管理员权限运行（这是 Windows 对原始套接字的硬性要求）。
// ============================================================================
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace LanSniffer
{
    /// <summary>一张网卡及其 IPv4 地址。</summary>
    public sealed class InterfaceInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Loopback until InterfaceList.Get fills in a real address.
        /// </summary>
        public IPAddress Address { get; set; } = IPAddress.Loopback;
        public string Mac { get; set; } = "";
        public bool IsUp { get; set; }
        /// <summary>
        /// Whole megabits per second from integer division, 0 when the speed is unknown.
        /// </summary>
        public long SpeedMbps { get; set; }

        public override string ToString()
        {
            // Interfaces that are not Up get a suffix so they stand out in a list.
            var state = IsUp ? "" : "（未连接）";
            return $"{Name} · {Address}{state}";
        }
    }

    /// <summary>枚举可用的 IPv4 网卡（排除回环、隧道）。</summary>
    public static class InterfaceList
    {
        /// <summary>
        /// Yields one entry per IPv4 unicast address, so an adapter with two IPv4 addresses appears
        /// twice and an IPv6-only adapter not at all.
        /// </summary>
        public static List<InterfaceInfo> Get()
        {
            var list = new List<InterfaceInfo>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;
                    var props = nic.GetIPProperties();
                    foreach (var ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        list.Add(new InterfaceInfo
                        {
                            Name = nic.Name,
                            Description = nic.Description,
                            Address = ua.Address,
                            Mac = FormatMac(nic.GetPhysicalAddress()),
                            IsUp = nic.OperationalStatus == OperationalStatus.Up,
                            SpeedMbps = nic.Speed > 0 ? nic.Speed / 1000000 : 0
                        });
                    }
                }
            }
            catch { /* 枚举失败就返回空列表，让调用方按回环兜底 */ }
            // Up interfaces come first, since true sorts above false when descending, then
            // addresses compared as ordinal text, not numerically, so one starting with "10."
            // precedes one starting with "9.".
            return list.OrderByDescending(i => i.IsUp).ThenBy(i => i.Address.ToString(),
                StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits joined by hyphens; an address that is not
        /// six bytes long gives an empty string.
        /// </summary>
        public static string FormatMac(PhysicalAddress address)
        {
            var b = address.GetAddressBytes();
            if (b.Length != 6) return "";
            return string.Join("-", b.Select(x => x.ToString("X2")));
        }
    }

    /// <summary>
    /// 实时抓包器。用 Raw Socket + SIO_RCVALL 捕获经过指定网卡的全部 IP 包。
    /// OnPacket 在后台线程回调，调用方自行做线程切换。
    /// </summary>
    public sealed class LiveCapture : IDisposable
    {
        private const int SioRcvAll = unchecked((int)0x98000001);   // IOC_IN | IOC_VENDOR | 1
        private const int RcvAllOn = 1;
        private const int RcvAllOff = 0;

        private Socket _socket;
        private Thread _thread;
        /// <summary>
        /// Volatile because Stop clears it on the caller's thread while CaptureLoop polls it.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Changed with Interlocked on the capture thread; the properties read them the same way.
        /// </summary>
        private long _received;
        private long _dropped;

        /// <summary>
        /// Set when Start fails and names the step that threw.
        /// </summary>
        public string LastError { get; private set; } = "";
        public long Received { get { return Interlocked.Read(ref _received); } }
        public long Dropped { get { return Interlocked.Read(ref _dropped); } }
        public bool Running { get { return _running; } }

        /// <summary>后台线程回调（捕获线程）：record 已解码，raw 是占用缓冲区的拷贝。</summary>
        public Action<PacketRecord, byte[]> OnPacket { get; set; }

        /// <summary>日志回调（捕获线程）。</summary>
        public Action<string> OnLog { get; set; }

        /// <summary>
        /// Any failure to query the current identity counts as not administrator.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// 启动抓包。address 必须是本机已绑定的 IPv4 地址。
        /// </summary>
        public bool Start(IPAddress address, out string error)
        {
            error = "";
            // Stopping first releases any earlier socket and thread, so Start can be called again
            // to switch interfaces.
            Stop();
            // step records the last call attempted, so the error message can name the one that
            // threw.
            var step = "new-socket";
            Socket s = null;
            try
            {
                s = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
                step = "bind";
                s.Bind(new IPEndPoint(address, 0));
                // 多数平台必须先设 HeaderIncluded，否则 SIO_RCVALL 后
                // 收到的是剥掉 IP 头的报文，解码会全盘错位。
                step = "header-included";
                s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, true);
                step = "rcvall-on";
                s.IOControl(SioRcvAll, BitConverter.GetBytes(RcvAllOn), null);
                step = "receive-buffer";
                // A 4 MiB receive buffer gives room for bursts while the capture thread decodes.
                s.ReceiveBufferSize = 4 * 1024 * 1024;
                _socket = s;
                _running = true;
                _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "lan-sniffer-capture" };
                _thread.Start();
                return true;
            }
            catch (Exception ex)
            {
                var se = ex as SocketException;
                LastError = se != null
                    ? $"无法在 {address} 上启动抓包（步骤 {step}，错误码 {(int)se.SocketErrorCode}）：{se.Message}"
                    : $"启动抓包失败（步骤 {step}）：{ex.Message}";
                error = LastError;
                // The socket is closed here only if it was never handed to _socket; Dispose then
                // clears whatever remains.
                try { if (s != null && s != _socket) s.Close(); } catch { }
                Dispose();
                _running = false;
                return false;
            }
        }

        private void CaptureLoop()
        {
            // One buffer is reused for every read, which is why each packet is copied before it is
            // handed out.
            var buf = new byte[128 * 1024];
            var s = _socket;
            if (s == null) return;
            while (_running)
            {
                int n;
                try
                {
                    n = s.Receive(buf, 0, buf.Length, SocketFlags.None);
                }
                catch (SocketException ex)
                {
                    if (!_running) return;      // 主动 Stop 引起的读失败
                    // Any other socket error while running counts one drop, is logged, and ends
                    // this thread.
                    Interlocked.Increment(ref _dropped);
                    OnLog?.Invoke("抓包中断：" + ex.Message);
                    return;
                }
                catch (ObjectDisposedException) { return; }

                if (n <= 0) continue;
                // Every non-empty read is counted, including packets the decoder later rejects.
                Interlocked.Increment(ref _received);
                try
                {
                    var rec = Decoder.FromIp(buf, 0, n, DateTime.Now, "", "");
                    if (rec == null) continue;
                    // The copy keeps the packet intact after the next Receive overwrites buf; the
                    // record and the callback share this one copy.
                    var raw = new byte[n];
                    Buffer.BlockCopy(buf, 0, raw, 0, n);
                    rec.Raw = raw;
                    OnPacket?.Invoke(rec, raw);
                }
                catch { /* 单包解码失败不影响后续抓包 */ }
            }
        }

        public void Stop()
        {
            // Nothing to do when capture never started or was already stopped.
            if (!_running && _socket == null) return;
            // Cleared before the socket is closed, so CaptureLoop treats the Receive failure
            // caused by Close as a requested stop.
            _running = false;
            try { _socket?.IOControl(SioRcvAll, BitConverter.GetBytes(RcvAllOff), null); }
            catch { }
            // Closing unblocks the pending Receive; the join below then waits up to 1.5 s for the
            // thread to exit.
            try { _socket?.Close(); } catch { }
            _socket = null;
            try { _thread?.Join(1500); } catch { }
            _thread = null;
        }

        public void Dispose()
        {
            Stop();
            _socket?.Dispose();
            _socket = null;
        }
    }
}
