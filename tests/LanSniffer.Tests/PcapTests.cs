using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LanSniffer.Tests
{
    /// <summary>示例 pcap 与 pcap 诊断、主机发现两个控制台任务，以及 SelfTest 没有覆盖的 pcap 读取规则。</summary>
    public class PcapTests
    {
        // 2024-05-06 07:08:09.123456789 UTC
        private const uint Seconds = 1714979289;

        [Fact]
        public void MakePcapThenPcapTestFindsTheSampleAnomalies()
        {
            var dir = AppRunner.NewTempDir();
            try
            {
                var pcap = Path.Combine(dir, "s.pcap");
                var result = Path.Combine(dir, "r.txt");
                Assert.Equal(0, AppRunner.Run(60000, "--makepcap", pcap));
                Assert.Equal(0, AppRunner.Run(60000, "--pcaptest", pcap, result));
                // Only key=value lines are kept; the first key may carry a BOM.
                var lines = File.ReadAllLines(result).Where(l => l.Contains('='))
                    .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim('\uFEFF'), l => l.Substring(l.IndexOf('=') + 1));
                Assert.Equal("pcap", lines["format"]);
                Assert.StartsWith("以太网", lines["link"]);
                // Every packet of the generated sample must decode.
                Assert.Equal(lines["packets"], lines["decoded"]);
                Assert.InRange(long.Parse(lines["packets"]), 1000, 99999);
                var types = lines["types"].Split(',');
                foreach (var t in new[] { "arp-change", "cleartext-cred", "port-scan", "ping-sweep", "dns-nxdomain", "cleartext-http" })
                    Assert.Contains(t, types);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ArpSweepInNamespaceFindsBothAddressesOfTheOtherHost()
        {
            var dir = AppRunner.NewTempDir();
            try
            {
                using (var ns = new NetNs())
                {
                    AppRunner.Sh($"ip -n {ns.B} addr add 10.77.0.3/24 dev vB");
                    var link = AppRunner.Sh($"ip -n {ns.B} link show vB");
                    var mac = Regex.Match(link, @"link/ether (\S+)").Groups[1].Value.Replace(':', '-').ToUpperInvariant();
                    var result = Path.Combine(dir, "r.txt");
                    Assert.Equal(0, AppRunner.RunIn(ns.A, 60000, "--arpsweep", "10.77.0.1", result));
                    var lines = File.ReadAllLines(result);
                    // First line may start with a BOM; host rows are expected in address order, .2
                    // before .3.
                    Assert.Equal("devices=2", lines[0].Trim('\uFEFF'));
                    Assert.StartsWith("10.77.0.2\t" + mac + "\t", lines[1]);
                    Assert.StartsWith("10.77.0.3\t" + mac + "\t", lines[2]);
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void BigEndianMicrosecondAndNanosecondPcapGiveFileTimes()
        {
            var frame = PacketBuilder.Ethernet("AA-BB-CC-00-00-02", "AA-BB-CC-00-00-01", 0x0800,
                PacketBuilder.DnsQuery("192.168.1.5", "192.168.1.1", "order.example.com"));
            var utc = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // 大端微秒：123456 µs；小端纳秒：123456789 ns，截到 100 ns 的刻度
            var big = Load(Pcap(true, 0xA1B2C3D4, 1, Record(true, 123456, frame)), out var bigSummary);
            // 0xA1B23C4D is the nanosecond magic; 123456789 ns / 100 = 1,234,567 ticks, and the
            // remaining 89 ns are dropped.
            var nano = Load(Pcap(false, 0xA1B23C4D, 1, Record(false, 123456789, frame)), out _);
            Assert.Equal("pcap", bigSummary.Format);
            Assert.Equal(1, bigSummary.Packets);
            Assert.Equal("order.example.com", big.Single().DnsName);
            // Record times come back as local time.
            Assert.Equal(utc.AddTicks(1234560).ToLocalTime(), big[0].Time);
            Assert.Equal("order.example.com", nano.Single().DnsName);
            Assert.Equal(utc.AddTicks(1234567).ToLocalTime(), nano[0].Time);
        }

        [Fact]
        public void CutOffLastRecordEndsTheReadAndUnsupportedLinkIsNamed()
        {
            var frame = PacketBuilder.IcmpEcho("192.168.1.5", "192.168.1.1");
            // 第三条记录只剩一半：只算两条完整记录，不抛异常
            var whole = Record(false, 0, frame);
            // Link type 101 is raw IP. The third record is cut in half and must only end the read.
            var records = Load(Pcap(false, 0xA1B2C3D4, 101, whole, whole, whole.Take(whole.Length / 2).ToArray()), out var summary);
            Assert.StartsWith("原始 IP", summary.LinkType);
            Assert.Equal(2, summary.Packets);
            Assert.Equal(2, records.Count);

            // Linux cooked（113）读不懂：记录照数，不解码，链路类型写明编号
            records = Load(Pcap(false, 0xA1B2C3D4, 113, whole, whole), out summary);
            Assert.Contains("113", summary.LinkType);
            Assert.Equal(2, summary.Packets);
            Assert.Empty(records);
        }

        [Fact]
        public void FileThatIsNoCaptureThrowsAReadableMessage()
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "这不是抓包文件，只是一段文字。");
                // A text file and a 2-byte file both get the same "not a pcap/pcapng" message.
                Assert.Contains("不是 pcap/pcapng 文件", Assert.Throws<InvalidDataException>(() => PcapFile.Load(path, _ => { })).Message);
                File.WriteAllBytes(path, new byte[] { 0xD4, 0xC3 });
                Assert.Contains("不是 pcap/pcapng 文件", Assert.Throws<InvalidDataException>(() => PcapFile.Load(path, _ => { })).Message);
                File.Delete(path);
                // A missing file must surface as an IOException naming the missing file, not as a
                // format error.
                Assert.Contains("找不到文件", Assert.ThrowsAny<IOException>(() => PcapFile.Load(path, _ => { })).Message);
            }
            finally { File.Delete(path); }
        }

        private static List<PacketRecord> Load(byte[] file, out PcapSummary summary)
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, file);
                var records = new List<PacketRecord>();
                summary = PcapFile.Load(path, records.Add);
                return records;
            }
            finally { File.Delete(path); }
        }

        /// <summary>手写的经典 pcap：文件头（给定字节序与 magic）加上各条记录。</summary>
        private static byte[] Pcap(bool big, uint magic, uint linkType, params byte[][] records)
        {
            // 24-byte header: magic, version 2.4, zone 0, sigfigs 0, snaplen 262144, then the link
            // type.
            var head = U32(magic, big).Concat(U16(2, big)).Concat(U16(4, big))
                .Concat(U32(0, big)).Concat(U32(0, big)).Concat(U32(262144, big)).Concat(U32(linkType, big));
            return head.Concat(records.SelectMany(r => r)).ToArray();
        }

        private static byte[] Record(bool big, uint fraction, byte[] data)
        {
            var length = U32((uint)data.Length, big);
            // Record header: seconds, fraction, captured length, then original length, the last
            // two equal.
            return U32(Seconds, big).Concat(U32(fraction, big)).Concat(length).Concat(length).Concat(data).ToArray();
        }

        private static byte[] U32(uint v, bool big)
        {
            // BitConverter follows machine byte order, so the reversal yields big-endian only on
            // little-endian hosts.
            var b = BitConverter.GetBytes(v);
            if (big) Array.Reverse(b);
            return b;
        }

        private static byte[] U16(ushort v, bool big)
        {
            var b = BitConverter.GetBytes(v);
            if (big) Array.Reverse(b);
            return b;
        }
    }
}
