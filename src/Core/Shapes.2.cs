using System.Collections.Generic;
using System.Linq;

namespace ChurchGlass.Core
{
    /// Pane sizes; the value is the edge length in hundredths of a unit.
    public enum PaneSize
    {
        Large = 100,
        Medium = 50,
        Small = 25,
    }

    public enum PictureFrame
    {
        Lancet = 0,
        RoundArch = 1,
        Circle = 2,
    }

    /// Piece catalogue. Unit-local outlines of one pane, built per size.
    public enum ShapeKind
    {
        Square,               // full square panel
        Strip,                // half-height strip
        Lath,                 // quarter-height bar
        Triangle,             // right triangle
        Gable,                // isoceles peak, full height
        LowGable,             // isoceles peak, half height
        Wedge,                // right wedge, half wide
        Diamond,              // square rotated 45
        Circle,               // full circle
        HalfCircle,           // semicircle
        Quarter,              // quarter pie
        Spandrel,             // square with the quarter circle cut out
        RoundArch,            // rect body + half circle
        Lancet,               // two-centre pointed arch
        ArchSpandrel,         // half-wide piece under a lancet arc
    }

    public static class Shapes
    {
        public const double SnapStep = 0.25;

        public static readonly ShapeKind[] All = (ShapeKind[])System.Enum.GetValues(typeof(ShapeKind));
        public static readonly PaneSize[] Sizes = { PaneSize.Large, PaneSize.Medium, PaneSize.Small };
        private static readonly Dictionary<(ShapeKind, PaneSize), ShapeGeom> Cache = new Dictionary<(ShapeKind, PaneSize), ShapeGeom>();

        public static string PrefabName(ShapeKind k, PaneSize s)
        {
            // Example: "sg_pane_roundarch_50". The name comes from the enum name and the size
            // value, so renaming either one changes prefab names.
            return "sg_pane_" + k.ToString().ToLowerInvariant() + "_" + ((int)s).ToString();
        }

        public static int CircleSegments(PaneSize s)
        {
            if (s == PaneSize.Large) return 48;
            if (s == PaneSize.Medium) return 32;
            return 24;
        }

        public static ShapeGeom Get(ShapeKind k, PaneSize size)
        {
            // Building happens inside the lock, so each (kind, size) pair is built once and
            // callers share the same ShapeGeom instance.
            lock (Cache)
            {
                if (!Cache.TryGetValue((k, size), out var geom))
                {
                    geom = Build(k, size);
                    Cache[(k, size)] = geom;
                }
                return geom;
            }
        }

        public static int Cost(ShapeKind k, PaneSize size)
        {
            // Cost is area in quarter-units, with a minimum of 1. A Large square of area 1.0 costs
            // 4. A Small square of area 0.0625 rounds to 0 and is raised to 1.
            return System.Math.Max(1, (int)System.Math.Round(Get(k, size).Area / SnapStep));
        }

        private static ShapeGeom Build(ShapeKind k, PaneSize size)
        {
            var bld = new Builder();
            // unit is the edge length in world units: Large 1.0, Medium 0.5, Small 0.25.
            var unit = (int)size / 100d;
            bld.seg = CircleSegments(size);
            bld.pts = new List<V2>();
            bld.key = new List<V2>();
            var width = unit;
            var height = unit;
            switch (k)
            {
                case ShapeKind.Square:
                    bld.til(0, 0);
                    bld.til(unit, 0);
                    bld.til(unit, unit);
                    bld.til(0, unit);
                    break;
                case ShapeKind.Strip:
                    height = unit / 2;
                    bld.til(0, 0);
                    bld.til(unit, 0);
                    bld.til(unit, height);
                    bld.til(0, height);
                    break;
                case ShapeKind.Lath:
                    height = unit / 4;
                    bld.til(0, 0);
                    bld.til(unit, 0);
                    bld.til(unit, height);
                    bld.til(0, height);
                    break;
                case ShapeKind.Triangle:
                    bld.til(0, 0);
                    bld.til(unit, 0);
                    bld.til(0, unit);
                    break;
                case ShapeKind.Gable:
                    bld.til(0, 0);
                    bld.til(unit, 0);
                    bld.til(unit / 2, unit);
                    break;
                case ShapeKind.LowGable:
                    height = unit / 2;
                    bld.til(0, 0);
                    bld.til(unit, 0);
                    bld.til(unit / 2, height);
                    break;
                case ShapeKind.Wedge:
                    width = unit / 2;
                    bld.til(0, 0);
                    bld.til(width, unit);
                    bld.til(0, unit);
                    break;
                case ShapeKind.Diamond:
                    bld.til(unit / 2, 0);
                    bld.til(unit, unit / 2);
                    bld.til(unit / 2, unit);
                    bld.til(0, unit / 2);
                    break;
                case ShapeKind.Circle:
                    bld.til(unit, unit / 2);
                    bld.arc(unit / 2, unit / 2, unit / 2, 0, 2 * System.Math.PI, bld.seg);
                    // The full-turn arc ends back on the starting point (unit, unit/2), so the
                    // duplicate closing vertex is dropped.
                    bld.pts.RemoveAt(bld.pts.Count - 1);
                    // The right-hand point is already a key from til, so only the other three
                    // compass points are added here.
                    bld.key.Add(new V2(unit / 2, unit));
                    bld.key.Add(new V2(0, unit / 2));
                    bld.key.Add(new V2(unit / 2, 0));
                    break;
                case ShapeKind.HalfCircle:
                    height = unit / 2;
                    bld.til(0, 0);
                    bld.til(unit, 0);
                    bld.arc(unit / 2, 0, unit / 2, 0, System.Math.PI, bld.seg / 2);
                    // The arc ends at angle pi on (0, 0), which repeats the first vertex, so that
                    // last point is removed.
                    bld.pts.RemoveAt(bld.pts.Count - 1);
                    bld.key.Add(new V2(unit / 2, height));
                    break;
                case ShapeKind.Quarter:
                    bld.til(0, 0);
                    bld.til(unit, 0);
                    bld.arc(0, 0, unit, 0, System.Math.PI / 2, bld.quarterSegments());
                    break;
                case ShapeKind.Spandrel:
                    bld.til(unit, 0);
                    bld.til(unit, unit);
                    bld.til(0, unit);
                    bld.arc(0, 0, unit, System.Math.PI / 2, 0, bld.quarterSegments());
                    // The arc ends at angle 0 on (unit, 0), which repeats the first vertex.
                    bld.pts.RemoveAt(bld.pts.Count - 1);
                    break;
                case ShapeKind.RoundArch:
                    bld.til(0, 0);
                    bld.til(unit, 0);
                    bld.til(unit, unit / 2);
                    // The arc ends at (0, unit/2), which differs from (0, 0), so nothing is
                    // removed here.
                    bld.arc(unit / 2, unit / 2, unit / 2, 0, System.Math.PI, bld.seg / 2);
                    break;
                case ShapeKind.Lancet:
                    // With radius 1.25u centred 0.25u outside each side, angle atan2(1, 0.75)
                    // gives cos 0.6 and sin 0.8, so both arcs meet at the apex (0.5u, u).
                    var lancetR = 1.25 * unit;
                    var lancetA = System.Math.Atan2(unit, 0.75 * unit);
                    // This is a quarter of the circle's segments, with at least 4, so Large gives
                    // 12 and Small gives 6.
                    var lancetN = System.Math.Max(4, bld.seg / 4);
                    bld.til(0, 0);
                    bld.til(unit, 0);
                    bld.arc(-0.25 * unit, 0, lancetR, 0, lancetA, lancetN);
                    bld.arc(1.25 * unit, 0, lancetR, System.Math.PI - lancetA, System.Math.PI, lancetN);
                    // The second arc ends at angle pi on (0, 0), which repeats the first vertex.
                    bld.pts.RemoveAt(bld.pts.Count - 1);
                    break;
                case ShapeKind.ArchSpandrel:
                    var archR = 1.25 * unit;
                    var archA = System.Math.Atan2(unit, 0.75 * unit);
                    var archN = System.Math.Max(4, bld.seg / 4);
                    width = unit / 2;
                    bld.til(0, 0);
                    // The arc runs from (0, 0) to the apex (0.5u, u), which is the left half of
                    // the lancet's right arc.
                    bld.arc(1.25 * unit, 0, archR, System.Math.PI, System.Math.PI - archA, archN);
                    bld.til(0, unit);
                    break;
            }

            var g = new ShapeGeom { Kind = k, Size = size, Width = width, Height = height };
            // c must be set before local() and snap() run, because both shift points so the
            // bounding box is centred on the origin.
            bld.c = new V2(width / 2, height / 2);
            g.Outline = bld.pts.Select(bld.local).ToList();
            // Forces positive winding so that Area comes out positive and the cross-product tests
            // in ConvexFan see triangles with a consistent sign.
            if (Poly.SignedArea(g.Outline) < 0)
                g.Outline.Reverse();
            g.Area = Poly.SignedArea(g.Outline);
            g.Triangles = Poly.Triangulate(g.Outline);

            bld.snaps = new List<V2>();
            var edges = new[]
            {
                (new V2(0, 0), new V2(width, 0)),
                (new V2(width, 0), new V2(width, height)),
                (new V2(width, height), new V2(0, height)),
                (new V2(0, height), new V2(0, 0)),
            };
            foreach (var (p0, p1) in edges)
            {
                var len = (p1 - p0).Length;
                // Each edge gets spacing SnapStep, but never more than half its length, and its
                // end point is left to the next edge. A Large edge of 1.0 gives 4 points. A Small
                // edge of 0.25 gives 2 points at 0.125 spacing.
                var steps = System.Math.Max(1, (int)System.Math.Round(len / System.Math.Min(SnapStep, len / 2)));
                for (var i = 0; i < steps; i++)
                    bld.snap(p0 + (p1 - p0) * ((double)i / steps));
            }
            // Key points are outline corners and arc ends. snap() drops any that duplicate an edge
            // point.
            foreach (var p in bld.key)
                bld.snap(p);
            g.SnapPoints = bld.snaps;

            // A convex outline is kept as a single part. Only concave shapes are split.
            if (Poly.IsConvex(g.Outline))
                g.ConvexParts.Add(new List<V2>(g.Outline));
            else
                g.ConvexParts = ConvexFan(g.Outline);
            return g;
        }

        /// Split a polygon into convex pieces by fanning from the vertex that
        /// sees all others best, merging fan triangles while they stay convex.
        private static List<List<V2>> ConvexFan(List<V2> outline)
        {
            var parts = new List<List<V2>>();
            var count = outline.Count;
            var apex = 0;
            var best = double.MinValue;
            for (var i = 0; i < count; i++)
            {
                var worst = double.MaxValue;
                for (var j = 1; j < count - 1; j++)
                    worst = System.Math.Min(worst, V2.Cross(outline[(i + j) % count] - outline[i], outline[(i + j + 1) % count] - outline[i]));
                // Strict greater-than keeps the lowest index when scores tie.
                if (worst > best)
                {
                    best = worst;
                    apex = i;
                }
            }

            var origin = outline[apex];
            List<V2> current = null;
            for (var j = 1; j < count - 1; j++)
            {
                var p0 = outline[(apex + j) % count];
                var p1 = outline[(apex + j + 1) % count];
                if (current != null)
                {
                    // The fan keeps extending from origin while the polygon stays convex.
                    // Otherwise the current part is closed and a new triangle starts at p0.
                    var grown = new List<V2>(current) { p1 };
                    if (Poly.IsConvex(grown))
                    {
                        current = grown;
                        continue;
                    }
                    parts.Add(current);
                }
                current = new List<V2> { origin, p0, p1 };
            }
            if (current != null)
                parts.Add(current);
            return parts;
        }

        private sealed class Builder
        {
            public List<V2> pts;
            public List<V2> key;
            public int seg;
            public V2 c;
            public List<V2> snaps;

            public void til(double x, double y, bool isKey = true)
            {
                this.pts.Add(new V2(x, y));
                if (isKey)
                    this.key.Add(new V2(x, y));
            }

            public void arc(double cx, double cy, double r, double a0, double a1, int n)
            {
                for (var i = 1; i <= n; i++)
                {
                    var a = a0 + (a1 - a0) * i / n;
                    // Only the final point of each arc becomes a snap key, and the intermediate
                    // arc points are not.
                    this.til(cx + r * System.Math.Cos(a), cy + r * System.Math.Sin(a), i == n);
                }
            }

            public int quarterSegments()
            {
                return System.Math.Max(3, this.seg / 4);
            }

            public V2 local(V2 p)
            {
                return p - this.c;
            }

            public void snap(V2 p)
            {
                p -= this.c;
                // Points closer than 1e-6 count as the same, which absorbs floating-point
                // differences between arc ends and edge points.
                if (!this.snaps.Any(q => (q - p).Length < 1e-6))
                    this.snaps.Add(p);
            }
        }
    }
}
