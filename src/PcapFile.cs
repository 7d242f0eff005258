// ============================================================================
// PcapFile.cs —— pcap / pcapng 文件的读写。
// 写：经典 pcap（小端、微秒），导出与示例文件都用它。
// 读：经典 pcap（两种字节序、微秒与纳秒）和 pcapng（SHB / IDB / EPB），
// 以太网与原始 IP 两种链路类型交给 Decoder 解码。
// ============================================================================
using System;
using System.Collections.Generic;
using System.IO;

namespace LanSniffer
{
    /// <summary>待写入 pcap 的一帧：时间与链路层起始的字节。</summary>
    public sealed class PcapFrame
    {
        public DateTime Time { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>读取结果：文件格式、链路类型说明与文件中的记录数（含未能解码的）。</summary>
    public sealed class PcapSummary
    {
        public string Format { get; set; } = "";
        public string LinkType { get; set; } = "";
        public long Packets { get; set; }
    }

    public static class PcapFile
    {
        private const uint PcapMagicMicro = 0xA1B2C3D4;
        private const uint PcapMagicNano = 0xA1B23C4D;
        private const uint PcapNgShb = 0x0A0D0D0A;
        private const uint PcapNgByteOrder = 0x1A2B3C4D;

        /// <summary>写经典 pcap：小端、微秒时间戳，每帧一条记录。</summary>
        public static void Write(string path, IEnumerable<PcapFrame> frames, uint linkType = 1)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // 文件头：magic、版本 2.4、时区与精度（均为 0）、snaplen、链路类型
                w.Write(PcapMagicMicro);
                w.Write((ushort)2);
                w.Write((ushort)4);
                w.Write(0);
                w.Write(0);
                w.Write(262144);
                w.Write(linkType);
                foreach (var f in frames)
                {
                    // Ticks since Bin.Epoch in UTC. Seconds are the quotient; the remainder
                    // divided by 10 gives microseconds, since one tick is 100 ns. For example,
                    // 12345678 ticks give 1 s and 234567 µs.
                    long ticks = f.Time.ToUniversalTime().Ticks - Bin.Epoch.Ticks;
                    // The seconds field is 32 bits wide, so the tick count is cast to uint.
                    w.Write((uint)(ticks / TimeSpan.TicksPerSecond));
                    w.Write((uint)(ticks % TimeSpan.TicksPerSecond / 10));
                    // Captured length and original length are both the full data length, because
                    // frames are never cut on write.
                    w.Write(f.Data.Length);
                    w.Write(f.Data.Length);
                    w.Write(f.Data);
                }
            }
        }

        /// <summary>
        /// 读取 pcap / pcapng，每条解码成功的记录（带文件里的时间，本地时间）交给 onRecord。
        /// 不是抓包文件时抛出带中文说明的异常；末尾被截断的记录只结束读取，不报错。
        /// </summary>
        public static PcapSummary Load(string path, Action<PacketRecord> onRecord)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("找不到文件：" + path, path);
            using (var s = new BufferedStream(File.OpenRead(path), 1 << 16))
            {
                var head = new byte[4];
                if (ReadFull(s, head, 4) < 4) throw NotCapture(path, "文件过短");
                // The SHB type is tested first, before any byte order is known.
                if (Bin.U32(head, 0, false) == PcapNgShb) return LoadNg(s, path, onRecord);

                uint magic = Bin.U32(head, 0, false);
                bool big = false;
                // If neither magic matches in little-endian order, the same four bytes are read
                // again as big-endian. The nanosecond magic only changes how the fraction field is
                // scaled.
                if (magic != PcapMagicMicro && magic != PcapMagicNano)
                {
                    big = true;
                    magic = Bin.U32(head, 0, true);
                    if (magic != PcapMagicMicro && magic != PcapMagicNano) throw NotCapture(path, "文件头标识不符");
                }
                bool nano = magic == PcapMagicNano;
                var header = new byte[20];
                if (ReadFull(s, header, 20) < 20) throw NotCapture(path, "文件头不完整");
                // 链路类型字段的高位可能带 FCS 信息，只取低 16 位
                int linkType = (int)(Bin.U32(header, 16, big) & 0xFFFF);
                var summary = new PcapSummary { Format = "pcap", LinkType = LinkTypeText(linkType) };

                var rec = new byte[16];
                while (ReadFull(s, rec, 16) == 16)
                {
                    uint seconds = Bin.U32(rec, 0, big);
                    uint fraction = Bin.U32(rec, 4, big);
                    uint length = Bin.U32(rec, 8, big);
                    // 长度离谱说明文件已损坏，按截断处理
                    if (length > 64 * 1024 * 1024) break;
                    var data = new byte[length];
                    if (ReadFull(s, data, (int)length) < length) break;
                    // Counted once the record is fully read, even if Deliver drops it for an
                    // unsupported link type or a failed decode.
                    summary.Packets++;
                    // TimeSpan.TicksPerSecond is long, so the uint seconds are widened and cannot
                    // overflow. A nanosecond fraction loses its last two digits: 123456789 ns
                    // becomes 1234567 ticks.
                    long ticks = seconds * TimeSpan.TicksPerSecond + (nano ? fraction / 100 : fraction * 10L);
                    Deliver(linkType, data, Bin.Epoch.AddTicks(ticks).ToLocalTime(), onRecord);
                }
                return summary;
            }
        }

        /// <summary>pcapng：逐块读取，只处理 SHB、IDB 与 EPB，其余块（NRB、ISB、SPB 等）跳过。</summary>
        private static PcapSummary LoadNg(Stream s, string path, Action<PacketRecord> onRecord)
        {
            var summary = new PcapSummary { Format = "pcapng" };
            // 本节各接口的链路类型与每秒的时间戳单位数；新的 SHB 开始新的一节，接口重新编号
            var interfaces = new List<KeyValuePair<int, ulong>>();
            var names = new List<string>();
            bool big = false;
            bool first = true;
            // 块头：类型与块长度。第一个块（SHB）的类型已读过，且其值正反读都一样
            var head = new byte[8];
            // GetBytes follows machine byte order, but this value reads the same in both orders,
            // so the copy equals the four bytes already consumed. The next read fills in the block
            // length.
            Array.Copy(BitConverter.GetBytes(PcapNgShb), head, 4);
            if (ReadFull(s, head, 4, 4) < 4) throw NotCapture(path, "文件过短");
            do
            {
                uint type = Bin.U32(head, 0, big);
                if (type == PcapNgShb)
                {
                    // 字节序标识紧跟在块长度之后，先读它才能读懂块长度
                    var order = new byte[4];
                    // The 8-byte block header plus this 4-byte order field leave shbLength − 12
                    // bytes to skip. The minimum SHB is 28 bytes: 4+4+4+2+2+8+4.
                    bool known = ReadFull(s, order, 4) == 4;
                    if (known && Bin.U32(order, 0, false) == PcapNgByteOrder) big = false;
                    else if (known && Bin.U32(order, 0, true) == PcapNgByteOrder) big = true;
                    else if (first) throw NotCapture(path, "字节序标识不符");
                    else break;
                    first = false;
                    // Only the interface table is reset. The link-type names stay, so the summary
                    // lists types from every section.
                    interfaces.Clear();
                    uint shbLength = Bin.U32(head, 4, big);
                    if (shbLength < 28 || !Skip(s, shbLength - 12)) break;
                    continue;
                }

                uint blockLength = Bin.U32(head, 4, big);
                // 长度不合规或离谱说明文件已损坏，按截断处理
                if (blockLength < 12 || blockLength % 4 != 0 || blockLength > 64 * 1024 * 1024) break;
                // The body excludes the 8-byte header but still ends with the repeated 4-byte
                // length.
                var body = new byte[blockLength - 8];
                if (ReadFull(s, body, body.Length) < body.Length) break;
                int bodyLength = body.Length - 4;   // 去掉末尾重复的块长度

                // IDB layout: link type (u16), reserved (u16), snaplen (u32), then options from
                // offset 8.
                if (type == 1 && bodyLength >= 8)
                {
                    int linkType = Bin.U16(body, 0, big);
                    interfaces.Add(new KeyValuePair<int, ulong>(linkType, TimeUnits(body, 8, bodyLength, big)));
                    var text = LinkTypeText(linkType);
                    if (!names.Contains(text)) names.Add(text);
                }
                else if (type == 6 && bodyLength >= 20)
                {
                    uint id = Bin.U32(body, 0, big);
                    // EPB layout: interface id, timestamp high, timestamp low, captured length,
                    // original length, then the data at offset 20.
                    ulong stamp = ((ulong)Bin.U32(body, 4, big) << 32) | Bin.U32(body, 8, big);
                    uint captured = Bin.U32(body, 12, big);
                    // The guard bodyLength >= 20 keeps bodyLength − 20 non-negative.
                    if (captured > bodyLength - 20) break;
                    summary.Packets++;
                    // The packet is counted even when its interface id has no IDB in this section,
                    // but it is not delivered.
                    if (id >= interfaces.Count) continue;
                    ulong units = interfaces[(int)id].Value;
                    // Whole seconds and the remainder are split so the product never exceeds long.
                    // The remainder times 10^7 goes through decimal because units can reach 2^63.
                    // For example, units 10^9 and stamp 1500000000 give 1 s plus 5000000 ticks.
                    long ticks = (long)(stamp / units) * TimeSpan.TicksPerSecond
                        + (long)((decimal)(stamp % units) * TimeSpan.TicksPerSecond / units);
                    var data = new byte[captured];
                    Buffer.BlockCopy(body, 20, data, 0, (int)captured);
                    Deliver(interfaces[(int)id].Key, data, Bin.Epoch.AddTicks(ticks).ToLocalTime(), onRecord);
                }
            }
            while (ReadFull(s, head, 8) == 8);
            summary.LinkType = string.Join(" / ", names);
            return summary;
        }

        /// <summary>IDB 选项里的 if_tsresol（代码 9）：最高位 0 为 10 的负幂，1 为 2 的负幂；缺省为微秒。</summary>
        private static ulong TimeUnits(byte[] body, int offset, int end, bool big)
        {
            while (offset + 4 <= end)
            {
                int code = Bin.U16(body, offset, big);
                int length = Bin.U16(body, offset + 2, big);
                // Option code 0 ends the option list.
                if (code == 0) break;
                // offset + 4 < end ensures the value byte lies inside the body.
                if (code == 9 && length >= 1 && offset + 4 < end)
                {
                    int v = body[offset + 4];
                    // With the top bit set, the low 6 bits are a power of two: 0x8A gives 2^10 =
                    // 1024 units per second. Otherwise v is a power of ten: 6 gives 10^6, 9 gives
                    // 10^9.
                    if ((v & 0x80) != 0) return 1UL << (v & 0x3F);
                    ulong units = 1;
                    // Capped at 10^19, the largest power of ten that fits in ulong.
                    for (int i = 0; i < v && i < 19; i++) units *= 10;
                    return units;
                }
                // Option values are padded to 4 bytes, so a 5-byte value advances the offset by 4
                // + 8 = 12.
                offset += 4 + (length + 3) / 4 * 4;
            }
            return 1000000;
        }

        private static void Deliver(int linkType, byte[] data, DateTime time, Action<PacketRecord> onRecord)
        {
            PacketRecord record = null;
            if (linkType == 1) record = Decoder.FromEthernet(data, time);
            else if (linkType == 101 || linkType == 228) record = Decoder.FromIp(data, time);
            if (record != null) onRecord(record);
        }

        private static string LinkTypeText(int linkType)
        {
            switch (linkType)
            {
                case 1: return "以太网 (1)";
                case 101: return "原始 IP (101)";
                case 228: return "原始 IPv4 (228)";
                default: return "不支持的链路类型 (" + linkType + ")";
            }
        }

        private static InvalidDataException NotCapture(string path, string reason)
        {
            return new InvalidDataException("不是 pcap/pcapng 文件（" + reason + "）：" + path);
        }

        /// <summary>尽量读满 count 字节，返回实际读到的字节数（到文件尾时少于 count）。</summary>
        private static int ReadFull(Stream s, byte[] buffer, int count, int offset = 0)
        {
            int done = 0;
            while (done < count)
            {
                // Stream.Read may return fewer bytes than requested, and 0 only at end of stream.
                int n = s.Read(buffer, offset + done, count - done);
                if (n <= 0) break;
                done += n;
            }
            return done;
        }

        private static bool Skip(Stream s, long count)
        {
            var buffer = new byte[4096];
            while (count > 0)
            {
                int n = ReadFull(s, buffer, (int)Math.Min(count, buffer.Length));
                // An early end of stream reports failure, so the caller stops as it would on
                // truncation.
                if (n == 0) return false;
                count -= n;
            }
            return true;
        }
    }
}
