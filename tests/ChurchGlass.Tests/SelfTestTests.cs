using System.Collections.Generic;
using System.IO;
using StbImageSharp;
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
            // A player who turned the coloured light and the camera through glass off: the run
            // still passes, and both settings stay off.
            var work = Play.Dir();
            var cfg = Path.Combine(Directory.CreateDirectory(Path.Combine(work, "BepInEx", "config")).FullName, "zap.churchglass.cfg");
            File.WriteAllText(cfg, "[4 - Client]\nSunLight = False\nCameraThroughGlass = False\n");
            Play.Script("", work, env: env, args: new[] { "-savedir", Play.Dir() });
            var text = File.ReadAllText(Path.Combine(report, "report.txt"));
            Assert.Matches(@"RESULT pass [1-9]\d* fail 0", text);
            Assert.Contains("SunLight = False", File.ReadAllText(cfg));
            Assert.Contains("CameraThroughGlass = False", File.ReadAllText(cfg));
            // The ruby pane's icon, as the self test saved it: ruby glass in the middle, clear corners.
            var icon = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(report, "icon_sg_pane_ruby.png")), ColorComponents.RedGreenBlueAlpha);
            int Px(int x, int y, int channel) => icon.Data[(y * icon.Width + x) * 4 + channel];
            Assert.True(Px(icon.Width / 2, icon.Height / 2, 0) > 150 && Px(icon.Width / 2, icon.Height / 2, 2) < 80);
            Assert.Equal(0, Px(0, 0, 3));

            var none = Play.Dir();
            env["CHURCHGLASS_SELFTEST"] = none;
            Assert.Contains("Self test needs -savedir", Play.Script("", env: env));
            // A -savedir with no folder after it: no self test, and the script is played.
            Assert.Contains("help:", Play.Script("show", env: env, args: "-savedir"));
            Assert.False(File.Exists(Path.Combine(none, "report.txt")));
        }
    }
}
