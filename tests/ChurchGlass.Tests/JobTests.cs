/*
 * Plays each job as a script of host commands through Play.Script and checks the text the host
 * prints. The commands give items, select tools, aim with look, press keys, turn the wheel,
 * advance frames and change config values. Every show prints a block that starts with a help line
 * and lists inventory glass, placed pieces, cut previews, messages and lighting. The helpers split
 * the output into those blocks and pull placed pieces out with a regular expression, so each
 * assertion reads a single block. Most tests compare blocks from before and after an action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ChurchGlass.Tests
{
    /// <summary>
    /// The player's jobs (DESIGN.md numbers), each played through the host as a script and judged
    /// by what <c>show</c> prints.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The first three numbers place the eye and the last three the point it looks at; later
        /// tests vary the target to aim at placed pieces, such as 0 0.3 0 on a pane.
        /// </summary>
        const string Origin = "look 0 1.6 -2 0 0 0";   // aims at the ground where a pane stands

        /// <summary>Plays the lines; returns one block per <c>show</c>, from its help line on.</summary>
        static string[] Shows(params string[] lines)
        {
            // The lookahead splits before every line that starts with help: and keeps that line in
            // its block; Skip(1) drops whatever was printed before the first show.
            var output = Play.Script(string.Join("\n", lines) + "\n");
            var shows = Regex.Split(output, "(?m)^(?=help: )").Skip(1).ToArray();
            // A missing help block fails here, with the whole output as the message, instead of as
            // an index error further on.
            Assert.True(shows.Length == lines.Count(l => l == "show"), output);
            return shows;
        }

        /// <summary>
        /// Only the help line; asserts on it cannot be satisfied by messages or piece lines further
        /// down the block.
        /// </summary>
        static string Help(string show) => show.Split('\n')[0];

        /// <summary>The glass pieces a show lists, as (prefab, colour, units).</summary>
        static List<(string prefab, string colour, int units)> Panes(string show) =>
            Regex.Matches(show, @"piece: (sg_\w+) at \([^)]*\) colour (\w+) units (\d+)")
                .Select(m => (m.Groups[1].Value, m.Groups[2].Value, int.Parse(m.Groups[3].Value))).ToList();

        /// <summary>
        /// The same pane and hammer state is shown twice, before and after lang German, so only the
        /// language differs between the two help lines.
        /// </summary>
        [Fact]
        public void Job03_GermanReplacesTheEnglishTexts()
        {
            var s = Shows("give sg_glass_ruby 4", "select sg_pane_ruby", Origin, "place", "frames 1", "show",
                          "lang German", "frames 1", "show");
            Assert.Contains("Ruby glass  ·  1 m × 1 m  ·  upright", Help(s[0]));
            Assert.Contains("Rubinglas  ·  1 m × 1 m  ·  aufrecht", Help(s[1]));
            Assert.Contains("[H] Größe", Help(s[1]));
        }

        /// <summary>
        /// Four raspberries are refused and a fifth allows the craft; the show after that single
        /// successful craft lists 20 ruby glass.
        /// </summary>
        [Fact]
        public void Job04_RubyGlassIsMeltedAtTheForge()
        {
            var output = Play.Script(string.Join("\n", "give Crystal 1", "give Tin 1", "give Raspberry 4", "craft sg_glass_ruby",
                "give Raspberry 1", "craft sg_glass_ruby", "show"));
            Assert.Contains("cannot craft sg_glass_ruby: missing requirements", output);
            Assert.Contains("crafted sg_glass_ruby", output);
            Assert.Contains("glass: ruby 20", output);
        }

        /// <summary>
        /// A triangle loaded under its old prefab name costs 2 units for its 0.5 area; aiming at
        /// (-0.2, 0.8, 0) inside it and removing it returns cobalt, although ruby is the selected
        /// pane.
        /// </summary>
        [Fact]
        public void Job06_SavedLegacyTriangleLoadsAndGivesBackItsGlass()
        {
            var s = Shows("load sg_pane_triangle_100 0 1 0 cobalt", "show",
                          "select sg_pane_ruby", "look 0 1.6 -2 -0.2 0.8 0", "remove", "show");
            Assert.Contains("piece: sg_pane_triangle_100 at (0, 1, 0) colour cobalt units 2 area 0.5 points 3", s[0]);
            Assert.Contains("glass: cobalt 2", s[1]);
            Assert.DoesNotContain("sg_pane_triangle_100", s[1]);
        }

        /// <summary>
        /// The first select fails because Crystal has not been given yet. H moves to 2 m, and
        /// nocost on lets the pane be placed with no glass in hand; it still records 16 units, four
        /// per square metre, like the 1 m pane's 4.
        /// </summary>
        [Fact]
        public void Job05_CrystalUnlocksThePanesAndHSwitchesTheFormat()
        {
            var output = Play.Script(string.Join("\n", "select sg_pane_emerald", "give Crystal 1", "select sg_pane_emerald",
                "key H", "nocost on", Origin, "place", "show"));
            Assert.Contains("not available: sg_pane_emerald", output);
            Assert.Contains("selected sg_pane_emerald", output);
            Assert.Contains("Emerald glass  ·  2 m × 2 m", output);
            Assert.Contains(("sg_pane_emerald", "emerald", 16), Panes(output));
        }

        /// <summary>
        /// The first place fails and leaves no picture; after one more raspberry the second place
        /// succeeds. The position pattern accepts -0 as well as 0 for z.
        /// </summary>
        [Fact]
        public void Job07_PictureWindowIsBuiltFromItsRecipe()
        {
            var s = Shows("select sg_picture_odin", "give Crystal 4", "give Tin 3", "give Stone 10", "give Blueberries 8",
                          "give Dandelion 4", "give Raspberry 3", "select sg_picture_odin", "look 0 1.6 -4 0 0 0",
                          "place", "show", "give Raspberry 1", "place", "frames 40", "show");
            Assert.Contains("message: Center: Missing requirements", s[0]);   // one raspberry short
            Assert.DoesNotContain("sg_picture_odin at", s[0]);
            Assert.Contains("Allfather window  ·  upright | [J] tilt", Help(s[1]));
            Assert.Matches(@"piece: sg_picture_odin at \(0, 0, -?0\)", s[1]);
            Assert.Contains("lit windows: 1", s[1]);
        }

        /// <summary>
        /// Every file under the test output directory is copied into a fresh directory with the
        /// same relative paths, and then one picture image is deleted; the other picture must still
        /// be selectable.
        /// </summary>
        [Fact]
        public void Job07_MissingPictureArtLeavesThatPictureOut()
        {
            // A copy of the build without Thor's art: the loader finds the plugin with its Assets.
            var dir = Play.Dir();
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            File.Delete(Path.Combine(dir, "Assets", "picture_thor.png"));
            var output = Play.Script("give Crystal 9\nselect sg_picture_thor\nselect sg_picture_odin\n", hostDir: dir);
            Assert.Contains("picture_thor.png or picture_thor.lead missing", output);
            Assert.Contains("not available: sg_picture_thor", output);
            Assert.Contains("selected sg_picture_odin", output);
        }

        /// <summary>
        /// After four H presses the size reads 50 cm and J gives a 27° tilt; of the five ruby
        /// given, only one is spent.
        /// </summary>
        [Fact]
        public void Job08_HalfMetrePaneCostsOneGlassAndJTilts()
        {
            var s = Shows("give sg_glass_ruby 5", "select sg_pane_ruby", "key H", "key H", "key H", "key H", "key J",
                          Origin, "place", "show");
            Assert.Contains("Ruby glass  ·  50 cm × 50 cm  ·  tilted 27°", Help(s[0]));
            Assert.Contains("glass: ruby 4", s[0]);
            Assert.Contains(("sg_pane_ruby", "ruby", 1), Panes(s[0]));
        }

        /// <summary>
        /// E moves the snap point while ruby is selected; selecting cobalt must keep it, and the
        /// second placement is aimed at (0.5, 0.5, 0).
        /// </summary>
        [Fact]
        public void Job09_ChosenSnapPointStaysWhenTheGlassChanges()
        {
            var s = Shows("give sg_glass_ruby 4", "give sg_glass_cobalt 4", "select sg_pane_ruby", Origin, "place",
                          "key E", "select sg_pane_cobalt", "frames 1", "show", "look 0 1.6 -2 0.5 0.5 0", "place", "show");
            Assert.Contains("Cobalt glass  ·  1 m × 1 m  ·  upright  ·  snaps at: bottom left corner", Help(s[0]));
            // Its bottom left corner sits on the first pane's top right corner.
            Assert.Matches(@"piece: sg_pane_cobalt at \(1, 1, -?0\)", s[1]);
        }

        /// <summary>
        /// Recolouring the ruby pane spends 4 cobalt and returns its 4 ruby. A second K changes
        /// nothing, and emerald is refused, leaving both the cobalt piece and the ruby count
        /// unchanged.
        /// </summary>
        [Fact]
        public void Job10_RecolourTradesTheGlassAndRefusesWhatCannotBeDone()
        {
            var s = Shows("give sg_glass_ruby 4", "give sg_glass_cobalt 4", "select sg_pane_ruby", Origin, "place",
                          "select sg_pane_cobalt", "key K", "show", "key K", "show",
                          "select sg_pane_emerald", "key K", "show");
            Assert.Contains("message: TopLeft: New glass: Cobalt blue", s[0]);
            Assert.Contains("glass: ruby 4", s[0]);
            Assert.DoesNotContain("glass: cobalt", s[0]);
            Assert.Contains(("sg_pane_ruby", "cobalt", 4), Panes(s[0]));
            Assert.Contains("message: Center: This piece already has that colour.", s[1]);
            Assert.Contains("glass: ruby 4", s[1]);
            // Emerald is offered because other glass is known, but there is none to pay with.
            Assert.Contains("message: Center: You need 4 × Emerald glass.", s[2]);
            Assert.Contains(("sg_pane_ruby", "cobalt", 4), Panes(s[2]));
            Assert.Contains("glass: ruby 4", s[2]);
        }

        /// <summary>
        /// H+Shift and J+Shift step size and tilt back while cobalt is selected; copy, aimed at the
        /// ruby pane, puts ruby, 2 m and 27° back on the hammer.
        /// </summary>
        [Fact]
        public void Job11_PipettePicksColourFormatAndTilt()
        {
            var s = Shows("give sg_glass_ruby 16", "give sg_glass_cobalt 4", "select sg_pane_ruby", "key H", "key J",
                          Origin, "place", "select sg_pane_cobalt", "key H+Shift", "key J+Shift",
                          "look 0 1.6 -2 0 0.3 0", "copy", "show");
            Assert.Contains("Ruby glass  ·  2 m × 2 m  ·  tilted 27°", Help(s[0]));
        }

        [Fact]
        public void Job12_TakingAPaneDownReturnsItsOwnGlass()
        {
            // Placed as 2 m (16 glass); the hammer is set back to 1 m (4) before it comes down.
            var s = Shows("give sg_glass_ruby 16", "select sg_pane_ruby", "key H", Origin, "place", "show",
                          "key H+Shift", "look 0 1.6 -2 0 0.3 0", "remove", "show");
            // No ruby line is listed once all 16 are spent; taking the pane down returns all 16 at
            // its own size and leaves no pieces.
            Assert.DoesNotContain("glass: ruby", s[0]);
            Assert.Contains("glass: ruby 16", s[1]);
            Assert.Empty(Panes(s[1]));
        }

        /// <summary>
        /// The radii fit 12.5 cm per plain wheel step (50 to 75 cm over two) and 50 cm per Ctrl
        /// step (75 cm to 1.25 m); H switches from whole window to this pane only.
        /// </summary>
        [Fact]
        public void Job13_WheelSetsEachCutterAndTheScopeKeyToggles()
        {
            var s = Shows("give Crystal 1", "select sg_cutter_compass", "frames 1", "show", "wheel 2", "show",
                          "wheel 1+Ctrl", "key H", "show", "select sg_cutter_straight", "wheel 1", "show",
                          "select sg_cutter_template", "wheel 1", "show");
            Assert.Contains("Glass cutter: compass  ·  radius 50 cm  ·  whole window  ·  aim at glass", Help(s[0]));
            Assert.Contains("[Wheel] radius   [H] window / pane", Help(s[0]));
            Assert.Contains("radius 75 cm", Help(s[1]));
            Assert.Contains("radius 1.25 m  ·  this pane only", Help(s[2]));
            Assert.Contains("straight edge  ·  60°", Help(s[3]));
            Assert.Contains("template  ·  Pointed arch", Help(s[4]));
        }

        [Fact]
        public void Job14_PreviewCountsThePiecesOfWindowOrPane()
        {
            // Two 1 m panes side by side, a level line through both.
            var s = Shows("give sg_glass_ruby 8", "select sg_pane_ruby", Origin, "place", "look 0 1.6 -2 1 0 0", "place",
                          "select sg_cutter_straight", "wheel -4", "look 0 1.6 -2 0 0.25 0", "frames 2", "show",
                          "key H", "frames 1", "show");
            // wheel -4 brings the straight edge to 0°, a level line. The whole-window preview
            // splits both panes into four pieces, while the pane-only preview splits just the
            // aimed pane into two.
            Assert.Contains("0°  ·  whole window  ·  4 pieces", Help(s[0]));
            Assert.Contains("cut: Straight pieces 4 panes 2 lines 2", s[0]);   // a cut line on each pane
            Assert.Contains("0°  ·  this pane only  ·  2 pieces", Help(s[1]));
            Assert.Contains("cut: Straight pieces 2 panes 1 lines 1", s[1]);
            Assert.Equal(2, Panes(s[1]).Count);   // a preview cuts nothing
        }

        [Fact]
        public void Job15_ClickCutsAndThePiecesShareTheGlass()
        {
            // A 1.5 m circle round the middle of a 2 m pane misses the glass; a 50 cm one cuts it.
            var s = Shows("give sg_glass_ruby 16", "select sg_pane_ruby", "key H", Origin, "place",
                          "select sg_cutter_compass", "wheel 8", "frames 2", "place", "show",
                          "wheel -8", "frames 2", "place", "show");
            // wheel 8 adds 1 m to the 50 cm radius. The 1.5 m circle then contains the whole 2 m
            // pane, whose corners are √2 ≈ 1.41 m from its middle, so it crosses no glass. wheel
            // -8 returns to 50 cm, which yields three pieces whose units still add to 16.
            Assert.Contains("no cut here", Help(s[0]));
            Assert.Contains("message: Center: The cut runs through no glass.", s[0]);
            Assert.Equal(new[] { ("sg_pane_ruby", "ruby", 16) }, Panes(s[0]));
            Assert.Contains("message: TopLeft: Cut: 3 pieces from 1 panes", s[1]);
            Assert.DoesNotContain("cut: Compass", s[1]);   // no preview left on the pane just cut
            var pieces = Panes(s[1]);
            Assert.Equal(3, pieces.Count);
            Assert.All(pieces, p => Assert.Equal("ruby", p.colour));
            Assert.Equal(16, pieces.Sum(p => p.units));
        }

        /// <summary>
        /// The two panes placed 1 m apart touch and count as one window; the third, aimed 3 m to
        /// the left, stands apart and makes a second.
        /// </summary>
        [Fact]
        public void Job16_TouchingPanesShareOneLitWindow()
        {
            var s = Shows("give sg_glass_ruby 12", "select sg_pane_ruby", "time 0.5", Origin, "place",
                          "look 0 1.6 -2 1 0 0", "place", "frames 40", "show",
                          "look 0 1.6 -2 -3 0 0", "place", "frames 40", "show",
                          "set 4_-_Client SunLight false", "frames 40", "show");
            Assert.Contains("lit windows: 1 of 1", s[0]);
            Assert.Contains("lit windows: 2 of 2", s[1]);
            Assert.Contains("lit windows: 0 of 2", s[2]);   // without sunlight no window casts light
        }

        [Fact]
        public void Job17_CameraLooksThroughGlassUnlessSwitchedOff()
        {
            // The eye stands just in front of the pane, looking away from it.
            var s = Shows("give sg_glass_ruby 4", "select sg_pane_ruby", Origin, "place", "look 0 0.2 1 0 0.2 5",
                          "frames 1", "show", "set 4_-_Client CameraThroughGlass false", "frames 1", "show");
            // With looking through glass on, the camera stays at distance 4; switched off, it
            // reads between 0.7 and 0.8 instead.
            Assert.Matches(@"(?m)^camera distance: 4\r?$", s[0]);
            Assert.Matches(@"camera distance: 0\.[78]\d*", s[1]);
        }

        /// <summary>
        /// After KeySize is set to G, pressing G enlarges the pane to 2 m and the help line names
        /// G; a later H leaves the size at 2 m.
        /// </summary>
        [Fact]
        public void Job18_HelpLineFollowsTheConfiguredKeys()
        {
            var s = Shows("give sg_glass_ruby 4", "select sg_pane_ruby", "frames 1", "show",
                          "set 4_-_Client KeySize G", "key G", "show", "key H", "show");
            Assert.Contains("1 m × 1 m", Help(s[0]));
            Assert.Contains("[H] size   [J] tilt   [Q/E] snap point   [K] recolour piece in view", Help(s[0]));
            Assert.Contains("2 m × 2 m", Help(s[1]));
            Assert.Contains("[G] size", Help(s[1]));
            Assert.Contains("2 m × 2 m", Help(s[2]));   // H no longer sizes
        }
    }
}
