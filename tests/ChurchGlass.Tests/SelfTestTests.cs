using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ChurchGlass.Tests
{
    public class SelfTestTests
    {
        [Fact]
        public void SelfTestWritesItsReportAndNeedsASaveFolder()
        {
            var report = Play.Dir();
            var env = new Dictionary<string, string> { ["CHURCHGLASS_SELFTEST"] = report };
            foreach (var part in new[] { "WORLD", "RESEARCH", "LIGHTLAB", "PANES" }) env["CHURCHGLASS_SELFTEST_" + part] = "1";
            Play.Script("", env: env, args: new[] { "-savedir", Play.Dir() });
            var text = File.ReadAllText(Path.Combine(report, "report.txt"));
            Assert.Matches(@"RESULT pass [1-9]\d* fail 0", text);

            var none = Play.Dir();
            env["CHURCHGLASS_SELFTEST"] = none;
            Assert.Contains("Self test needs -savedir", Play.Script("", env: env));
            Assert.False(File.Exists(Path.Combine(none, "report.txt")));
        }
    }
}
