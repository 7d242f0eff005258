using System.IO;
using System.Linq;
using Xunit;

namespace LanSniffer.Tests
{
    public class SelfTestModeTests
    {
        [Fact]
        public void SelfTestPassesAllThirteenChecks()
        {
            var dir = AppRunner.NewTempDir();
            var output = Path.Combine(dir, "selftest.txt");
            try
            {
                // 120 s timeout for the whole self-test run.
                Assert.Equal(0, AppRunner.Run(120000, "--selftest", output));
                var lines = File.ReadAllLines(output);
                // Exactly 13; adding or removing a self-test check means changing this number.
                Assert.Equal(13, lines.Count(l => l.StartsWith("[PASS]")));
                Assert.DoesNotContain(lines, l => l.StartsWith("[FAIL]"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
