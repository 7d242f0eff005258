using System;

namespace LanSniffer
{
    /// <summary>Decoder、PacketBuilder 与 PcapFile 共用的字节小工具：时间换算、按字节序读写、MAC/IP 文本互转。</summary>
    public static class Bin
    {
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>1970-01-01 UTC 起的秒数；本地（或未指明）时间先换成 UTC。</summary>
        public static long ToUnixSeconds(DateTime time)
        {
            return (time.ToUniversalTime().Ticks - Epoch.Ticks) / TimeSpan.TicksPerSecond;
        }

        // 网络报文一律大端；pcap 文件头决定文件的字节序
        public static int U16(byte[] b, int offset, bool bigEndian = true)
        {
            return bigEndian ? b[offset] << 8 | b[offset + 1] : b[offset] | b[offset + 1] << 8;
        }

        public static uint U32(byte[] b, int offset, bool bigEndian = true)
        {
            return bigEndian
                ? (uint)(b[offset] << 24 | b[offset + 1] << 16 | b[offset + 2] << 8 | b[offset + 3])
                : (uint)(b[offset] | b[offset + 1] << 8 | b[offset + 2] << 16 | b[offset + 3] << 24);
        }

        public static void Put16(byte[] b, int at, int value) { b[at] = (byte)(value >> 8); b[at + 1] = (byte)value; }

        public static void Put32(byte[] b, int at, uint value) { Put16(b, at, (int)(value >> 16)); Put16(b, at + 2, (int)value); }

        public static string Mac(byte[] b, int at) { return BitConverter.ToString(b, at, 6); }

        public static string Ip(byte[] b, int at) { return b[at] + "." + b[at + 1] + "." + b[at + 2] + "." + b[at + 3]; }

        /// <summary>"AA-BB-CC-DD-EE-FF" 或 "aa:bb:…" → 6 字节。</summary>
        public static byte[] ParseMac(string mac)
        {
            var parts = mac.Split('-', ':');
            if (parts.Length != 6) throw new FormatException("MAC 地址格式错误：" + mac);
            var b = new byte[6];
            for (int i = 0; i < 6; i++) b[i] = Convert.ToByte(parts[i], 16);
            return b;
        }

        /// <summary>点分十进制 IPv4 → 4 字节；格式不对返回 null。</summary>
        public static byte[] TryParseIp(string ip)
        {
            var parts = (ip ?? "").Split('.');
            if (parts.Length != 4) return null;
            var b = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                if (!byte.TryParse(parts[i], out b[i])) return null;
            }
            return b;
        }
    }
}
