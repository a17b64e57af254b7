/*
 * Checks the geometry and bookkeeping rules of ChurchGlass.Core directly, with no engine or host
 * in between. Panes are built as rectangles centred on the origin and cut with lines and circles.
 * The resulting polygons are judged by their absolute signed area, so their winding direction does
 * not matter. Other tests pin how glass units are shared among pieces and how outlines are
 * encoded, named and matched to formats. They also cover how text inputs such as palette lists and
 * lead files are parsed, including the entries those parsers must drop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChurchGlass.Core;
using Xunit;

namespace ChurchGlass.Tests
{
    /// <summary>The engine-free rules the jobs rest on.</summary>
    public class CoreTests
    {
        /// <summary>
        /// Outline.Rect gives a rectangle centred on the origin, so Square(1) spans -0.5 to 0.5 and
        /// Square(2) spans -1 to 1 on each axis; the cuts below rely on those bounds.
        /// </summary>
        static List<V2> Square(double s) => Outline.Rect(s, s);

        [Fact]
        public void SplitCutsChordsLoopsAndMisses()
        {
            var pane = Square(1);
            // A level line through the centre meets two opposite sides, so the unit square falls
            // into two halves of area 0.5 each, compared to six decimals.
            Assert.Equal(Cutter.Outcome.Split, Cutter.Split(pane, new[] { CutPath.Line(new V2(0, 0), 0, 2) }, out var halves));
            Assert.Equal(2, halves.Count);
            Assert.All(halves, h => Assert.Equal(0.5, Math.Abs(Poly.SignedArea(h)), 6));

            // A closed loop inside takes a window out: the disc, and the frame around it joined to
            // the edge by two chords.
            Assert.Equal(Cutter.Outcome.Split, Cutter.Split(pane, new[] { CutPath.Circle(new V2(0, 0), 0.25) }, out var ring));
            Assert.Equal(3, ring.Count);
            // The disc has area π·0.25² = π/16, about 0.196; the next line checks that the three
            // parts together still make the whole unit area.
            Assert.Contains(ring, p => Math.Abs(Math.Abs(Poly.SignedArea(p)) - Math.PI / 16) < 0.01);
            Assert.Equal(1.0, ring.Sum(p => Math.Abs(Poly.SignedArea(p))), 6);
            // A circle that touches a side from a few micrometres inside, as float transforms
            // leave it, still comes apart.
            Assert.Equal(Cutter.Outcome.Split, Cutter.Split(Square(2), new[] { CutPath.Circle(new V2(-0.25 + 2.5e-6, 0), 0.75) }, out var touching));
            Assert.Equal(3, touching.Count);

            // At y = 3 the line lies wholly above the square, so the outcome is Untouched and the
            // out list is null rather than empty.
            Assert.Equal(Cutter.Outcome.Untouched, Cutter.Split(pane, new[] { CutPath.Line(new V2(0, 3), 0, 2) }, out var none));
            Assert.Null(none);

            // A sliver 2 mm wide is dropped, which leaves a single part: nothing was cut.
            Assert.Equal(Cutter.Outcome.Untouched, Cutter.Split(pane, new[] { CutPath.Line(new V2(0, 0.498), 0, 2) }, out _));
        }

        [Fact]
        public void ShareUnitsAlwaysAddsUpToTheTotal()
        {
            // Ten units over three equal weights cannot be split evenly, and the extra unit lands
            // on the first piece; the uneven weights on the next line must still sum to exactly
            // 16.
            Assert.Equal(new[] { 4, 3, 3 }, Cutter.ShareUnits(10, new[] { 1.0, 1.0, 1.0 }));
            Assert.Equal(16, Cutter.ShareUnits(16, new[] { 0.7, 0.05, 2.1, 0.9, 0.25 }).Sum());
            // With all weights zero the whole total goes to the first piece, and a zero total
            // gives all zeros.
            Assert.Equal(new[] { 5, 0 }, Cutter.ShareUnits(5, new[] { 0.0, 0.0 }));
            Assert.Equal(new[] { 0, 0 }, Cutter.ShareUnits(0, new[] { 1.0, 2.0 }));
        }

        [Fact]
        public void TemplatesFitTheGlassAndSnapPrefersCorners()
        {
            var arch = Glazing.Template(WindowTemplate.RoundArch, -1, -1, 1, 1);
            Assert.Single(arch);
            // Every point of the round arch must lie between heights 0 and 1, with 1e-9 allowed
            // for rounding.
            Assert.All(arch[0].Points, p => Assert.True(p.Y <= 1 + 1e-9 && p.Y >= -1e-9));
            Assert.Equal(19, Glazing.Template(WindowTemplate.Rose, -1, -1, 1, 1).Count);
            // A box only 0.05 wide yields no cross pieces at all: an empty list.
            Assert.Empty(Glazing.Template(WindowTemplate.Cross, 0, 0, 0.05, 1));
            // Since Rose lies between them, one of these two steps must pass an end of the
            // template order, so NextTemplate cycles rather than stopping there.
            Assert.Equal(WindowTemplate.RoundArch, Glazing.NextTemplate(WindowTemplate.Cross, 1));
            Assert.Equal(WindowTemplate.Cross, Glazing.NextTemplate(WindowTemplate.RoundArch, -1));

            // With no corners offered, (0.14, 0.26) snaps to (0.125, 0.25), both multiples of
            // 0.125.
            Assert.Equal(new V2(0.125, 0.25), Glazing.Snap(new V2(0.14, 0.26), new V2[0]));
            var corner = new V2(0.17, 0.3);
            // The corner is about 0.036 from (0.14, 0.28) while the grid point (0.125, 0.25) is
            // about 0.034 away, yet the corner is chosen.
            Assert.Equal(corner, Glazing.Snap(new V2(0.14, 0.28), new[] { corner, new V2(0.5, 0.5) }));
        }

        [Fact]
        public void OutlineEncodingRoundTripsAndRejectsBadData()
        {
            var tri = new List<V2> { new V2(0, 0), new V2(0.5, 0), new V2(0, 0.5) };
            var data = Outline.Encode(tri);
            Assert.Equal(Outline.Key(tri), Outline.Key(Outline.Decode(data)));
            // Decode returns null instead of throwing for a truncated array, for a one-byte array
            // and for data whose first byte was altered.
            Assert.Null(Outline.Decode(data.Take(10).ToArray()));
            Assert.Null(Outline.Decode(new byte[] { 2 }));
            var wrong = (byte[])data.Clone();
            wrong[0]++;
            Assert.Null(Outline.Decode(wrong));
        }

        [Fact]
        public void SnapPointsAreNamedByFormatOrByCorner()
        {
            // A rectangle's snap points come as the four corners, bottom row first, then the left
            // and right sides; each Token is a translation key.
            var rect = Outline.SnapPoints(Outline.Rect(0.5, 1.0));
            Assert.Equal(new[] { "$sg_snap_bl", "$sg_snap_br", "$sg_snap_tl", "$sg_snap_tr", "$sg_snap_l", "$sg_snap_r" },
                rect.Select(s => s.Token));
            var tri = Outline.SnapPoints(new List<V2> { new V2(0, 1), new V2(-1, -1), new V2(1, -1) });
            // An outline that is not a rectangle gets numbered corner tokens instead, and the
            // first of them is (-1, -1), not the first input point (0, 1).
            Assert.Equal(new[] { "$sg_snap_corner 1", "$sg_snap_corner 2", "$sg_snap_corner 3" }, tri.Select(s => s.Token));
            Assert.Equal(new V2(-1, -1), tri[0].P);
        }

        [Fact]
        public void FormatOfKnowsOnlyCentredRectanglesOfAFormat()
        {
            // A centred 2 × 1 rectangle is format 3, while a 0.7 × 1 rectangle, a square moved 0.5
            // to the right and a quadrilateral with one corner pushed out to 0.6 all give -1.
            Assert.Equal(3, Formats.Of(Outline.Rect(2.0, 1.0)));
            Assert.Equal(-1, Formats.Of(Outline.Rect(0.7, 1.0)));
            Assert.Equal(-1, Formats.Of(Outline.Rect(1, 1).Select(p => p + new V2(0.5, 0)).ToList()));
            Assert.Equal(-1, Formats.Of(new List<V2> { new V2(-0.5, -0.5), new V2(0.5, -0.5), new V2(0.6, 0.5), new V2(-0.5, 0.5) }));
        }

        [Fact]
        public void MergeAddsRepeatsAndDropsBadEntries()
        {
            // Raspberry appears in both lists and its 3 and 2 add to 5, kept in order of first
            // appearance. The entry without a count, the non-numeric count, the zero count and the
            // empty third list add nothing; commas and semicolons both separate entries, and
            // spaces around them are ignored.
            var m = Palette.Merge("Raspberry:3, Dandelion:3", "Raspberry:2;Bogus;Tin:x;Coal:0", "");
            Assert.Equal(new[] { ("Raspberry", 5), ("Dandelion", 3) }, m.Select(x => (x.Item1, x.Item2)));
        }

        [Fact]
        public void PlaneGridDarkensAlongTheLead()
        {
            var g = PlaneGrid.Build(new[] { new PlaneGrid.Pane { Outline = Square(1), R = 1, G = 0.5, B = 0 } }, 0.02, 64);
            // mid is the centre cell of the row-major grid; edge is the first cell of that same
            // row, on the pane's left border.
            int mid = g.H / 2 * g.W + g.W / 2, edge = g.H / 2 * g.W;
            Assert.Equal(1f, g.R[mid], 3);
            Assert.Equal(0.5f, g.G[mid], 3);
            // At the centre the pane's own colour shows unchanged, while at the border red falls
            // below half its value.
            Assert.True(g.R[edge] < 0.5f);
        }

        [Fact]
        public void ReadLeadSkipsCommentsAndShortLines()
        {
            var path = Path.GetTempFileName();
            // The comment and the empty line are skipped. The seven numbers give three points with
            // the odd one ignored, the three-number line is too short to keep, and the indented
            // line gives four points.
            File.WriteAllLines(path, new[] { "# lead", "", "0 0 1 0 1 1 7", "0 0 1", "  0 0 0.5 0 0.5 0.5 0 0.5" });
            var fields = PictureSpec.ReadLead(path);
            // The file is deleted before the asserts, so a failed assertion does not leave it in
            // the temp folder.
            File.Delete(path);
            Assert.Equal(new[] { 3, 4 }, fields.Select(f => f.Count));
            Assert.Equal(new V2(0.5, 0.5), fields[1][2]);
        }

        [Fact]
        public void ShapesHaveTheirSizeAndCost()
        {
            // A large square has area 1 and costs 4 units while a small one costs 1; a medium
            // round arch's prefab name ends in _50.
            Assert.Equal(1.0, Shapes.Get(ShapeKind.Square, PaneSize.Large).Area, 9);
            Assert.Equal(4, Shapes.Cost(ShapeKind.Square, PaneSize.Large));
            Assert.Equal(1, Shapes.Cost(ShapeKind.Square, PaneSize.Small));
            Assert.Equal("sg_pane_roundarch_50", Shapes.PrefabName(ShapeKind.RoundArch, PaneSize.Medium));
        }
    }
}
