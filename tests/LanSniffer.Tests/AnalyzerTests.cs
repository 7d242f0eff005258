using System;
using System.Linq;
using Xunit;

namespace LanSniffer.Tests
{
    public class AnalyzerTests
    {
        /// <summary>会话的服务名取自知名端口那一端，而不是客户端的临时端口。</summary>
        [Fact]
        public void ConversationServiceComesFromWellKnownPort()
        {
            var analyzer = new Analyzer(new[] { "192.168.1.100" }, "192.168.1.1");
            analyzer.Ingest(Decoder.FromIp(PacketBuilder.TlsClientHello("192.168.1.100", "93.184.216.34", 50000, "a.example"), DateTime.Now));
            analyzer.Ingest(Decoder.FromIp(PacketBuilder.DnsQuery("192.168.1.100", "192.168.1.1", "a.example"), DateTime.Now));
            var services = analyzer.Snapshot().Conversations.Select(c => c.Service).OrderBy(s => s).ToList();
            Assert.Equal(new[] { "DNS", "HTTPS" }, services);
        }
    }
}
