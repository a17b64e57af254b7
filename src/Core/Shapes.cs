/*
 * Builds and caches the outline geometry of each cut piece, one `ShapeGeom` per kind and size.
 * `Shapes.Get` builds a piece on its first request and keeps it in a cache under a lock. `Build`
 * traces the outline with a private `Builder` in a frame whose lower-left bounding-box corner is
 * (0,0), centres it on that box and forces positive signed area. It then fills in the triangles
 * with `Poly.Triangulate`, adds snap points along the bounding box plus the key vertices, and gets
 * convex parts from `Poly.ConvexParts`, which hands non-convex outlines to `Shapes.ConvexFan`.
 * `Cost` and `PrefabName` derive values from a kind and a size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChurchGlass.Core {
    // Plane geometry helpers, no Unity references, so it compiles and tests
    // on its own. Shapes store their local XY outline plus a triangulation.
    public static class Poly {
        /// <summary>
        /// Sums `V2.Cross` over every edge, pairing each vertex with its predecessor, then halves
        /// the total. `j` starts at the last index so the closing edge is included. `Build` and
        /// `ConvexParts` reverse a list whose result is negative. An empty list gives 0.
        /// </summary>
        public static double SignedArea(IList<V2> p) {
            double a = 0;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) a += V2.Cross(p[j], p[i]);
            return a * 0.5;
        }

        // Even-odd ray casting along the +X direction.
        public static bool Contains(IList<V2> p, V2 q) {
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) {
                // An edge counts only if it straddles q's Y, with one end strictly above and the
                // other not. That also keeps `p[j].Y - p[i].Y` nonzero for the division. The
                // computed X is where the edge meets that horizontal line, and only crossings
                // right of q toggle the flag.
                if ((p[i].Y > q.Y) != (p[j].Y > q.Y) &&
                    q.X < (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
            }
            return inside;
        }

        // Distance from a point to the nearest outline segment.
        public static double EdgeDistance(IList<V2> p, V2 q) {
            // An empty outline runs no iterations and returns `double.MaxValue`.
            double best = double.MaxValue;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) best = Math.Min(best, SegmentDistance(p[j], p[i], q));
            return best;
        }

        public static double SegmentDistance(V2 a, V2 b, V2 q) {
            V2 d = b - a;
            double l2 = V2.Dot(d, d);
            // t is clamped to [0,1], so `a + d * t` stays between a and b. A segment with l2 below
            // 1e-18 skips the division and measures from a.
            double t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, V2.Dot(q - a, d) / l2));
            return (a + d * t - q).Length;
        }

        // Ear clipping for a simple anticlockwise polygon, the result holds
        // the triangle indices. Shapes here are small, so O(n^2) is irrelevant.
        public static List<int> Triangulate(IList<V2> p) {
            var tris = new List<int>();
            // idx is the remaining polygon as indices into p. Removing an ear tip makes its two
            // neighbours adjacent.
            var idx = new List<int>();
            for (int i = 0; i < p.Count; i++) idx.Add(i);
            int guard = p.Count * p.Count + 10;
            while (idx.Count > 3 && guard-- > 0) {
                int bestEar = -1;
                double bestScore = -1;
                for (int k = 0; k < idx.Count; k++) {
                    int ia = idx[(k + idx.Count - 1) % idx.Count];
                    int ib = idx[k];
                    int ic = idx[(k + 1) % idx.Count];
                    // An ear's corner must pass the same positive `V2.Cross` test that `IsConvex`
                    // uses, with a 1e-12 margin that rejects collinear corners. A convex outline
                    // in clockwise order fails at every corner, which is why `Build` reverses
                    // clockwise outlines before calling.
                    if (V2.Cross(p[ib] - p[ia], p[ic] - p[ib]) <= 1e-12) continue;
                    bool contains = false;
                    // `InTriangle` is inclusive with a small tolerance, so another remaining
                    // vertex lying on the candidate's edge also blocks it.
                    foreach (int o in idx) {
                        if (o == ia || o == ib || o == ic) continue;
                        if (InTriangle(p[o], p[ia], p[ib], p[ic])) { contains = true; break; }
                    }
                    if (contains) continue;
                    // Score the ear by its shape, so the best-shaped ear is
                    // clipped first and slivers are avoided.
                    double score = MinAngleScore(p[ia], p[ib], p[ic]);
                    if (score > bestScore) { bestScore = score; bestEar = k; }
                }
                // With no valid ear, one collinear vertex (`|V2.Cross|` within 1e-12) is dropped
                // without emitting a triangle. If none exists, the loop stops and the triangles
                // cover only part of the outline.
                if (bestEar < 0) {
                    for (int k = 0; k < idx.Count && bestEar < 0; k++) {
                        int ia = idx[(k + idx.Count - 1) % idx.Count];
                        int ib = idx[k];
                        int ic = idx[(k + 1) % idx.Count];
                        if (Math.Abs(V2.Cross(p[ib] - p[ia], p[ic] - p[ib])) <= 1e-12) bestEar = k;
                    }
                    if (bestEar < 0) break;
                    idx.RemoveAt(bestEar);
                    continue;
                }
                // a, b and c are read before `RemoveAt`, which shifts the later entries of idx.
                int a = idx[(bestEar + idx.Count - 1) % idx.Count];
                int b = idx[bestEar];
                int c = idx[(bestEar + 1) % idx.Count];
                tris.Add(a); tris.Add(b); tris.Add(c);
                idx.RemoveAt(bestEar);
            }
            // The last three indices become a triangle only if they pass the same positive test. A
            // degenerate remainder, or an input of fewer than three points, adds nothing. A
            // three-point anticlockwise input returns exactly one triple.
            if (idx.Count == 3 && V2.Cross(p[idx[1]] - p[idx[0]], p[idx[2]] - p[idx[1]]) > 1e-12) {
                tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]);
            }
            return tris;
        }

        /// <summary>
        /// The 1e-12 check on the longest side returns 0 for three coincident points instead of
        /// dividing by zero. `Triangulate` starts `bestScore` at -1, so even an ear scoring 0 can
        /// be chosen.
        /// </summary>
        private static double MinAngleScore(V2 a, V2 b, V2 c) {
            double ab = (b - a).Length, bc = (c - b).Length, ca = (a - c).Length;
            double area = Math.Abs(V2.Cross(b - a, c - a));
            double longest = Math.Max(ab, Math.Max(bc, ca));
            return longest < 1e-12 ? 0 : area / (longest * longest);
        }

        /// <summary>
        /// Tests q against each edge with `V2.Cross` and accepts values down to -1e-12, so points
        /// on an edge or a corner count as inside. a, b and c are expected in the positive order
        /// `Triangulate` checks.
        /// </summary>
        private static bool InTriangle(V2 q, V2 a, V2 b, V2 c) {
            double d1 = V2.Cross(b - a, q - a);
            double d2 = V2.Cross(c - b, q - b);
            double d3 = V2.Cross(a - c, q - c);
            return d1 >= -1e-12 && d2 >= -1e-12 && d3 >= -1e-12;
        }

        // True for convex anticlockwise outlines.
        public static bool IsConvex(IList<V2> p) {
            for (int i = 0; i < p.Count; i++) {
                V2 a = p[(i + p.Count - 1) % p.Count];
                V2 b = p[i];
                V2 c = p[(i + 1) % p.Count];
                // Only a corner below -1e-9 fails, so collinear corners pass and an empty list
                // returns true.
                if (V2.Cross(b - a, c - b) < -1e-9) return false;
            }
            return true;
        }

        // Drops vertices within tolerance of the line through their neighbours, keeping at least 3.
        public static List<V2> Simplify(IList<V2> p, double tolerance) {
            // Works on a copy, leaving p unchanged.
            var r = new List<V2>(p);
            for (int i = 0; r.Count > 3 && i < r.Count;) {
                V2 a = r[(i + r.Count - 1) % r.Count], b = r[i], c = r[(i + 1) % r.Count];
                double l = (c - a).Length;
                // d is `|V2.Cross(c - a, b - a)|` divided by the chord length l. When a and c
                // coincide, b's distance to a is used instead.
                double d = l < 1e-12 ? (b - a).Length : Math.Abs(V2.Cross(c - a, b - a)) / l;
                // After a removal, i steps back one because the previous vertex now has a new
                // neighbour and must be rechecked. The loop stops once three vertices remain.
                if (d <= tolerance) { r.RemoveAt(i); i = Math.Max(0, i - 1); }
                else i++;
            }
            return r;
        }

        // Anticlockwise convex parts that cover the outline; a convex outline is one part.
        public static List<List<V2>> ConvexParts(IList<V2> p) {
            // Reverses a copy when the signed area is negative, so both branches see positive
            // order and the caller's list is untouched.
            var o = new List<V2>(p);
            if (SignedArea(o) < 0) o.Reverse();
            return IsConvex(o) ? new List<List<V2>> { o } : Shapes.ConvexFan(o);
        }
    }

    // One cut piece: its size, outline, triangulation, snap points and
    // convex parts.
    public sealed class ShapeGeom {
        public ShapeKind Kind;
        public PaneSize Size;
        public double Width, Height;
        /// <summary>
        /// The enum value over 100 gives 1.0 for Large, 0.5 for Medium and 0.25 for Small, the same
        /// unit `Build` uses.
        /// </summary>
        public double Edge { get { return (int)Size / 100.0; } }
        /// <summary>
        /// Set after `Build` forces positive order, so it is positive for any non-degenerate
        /// outline.
        /// </summary>
        public double Area;
        /// <summary>
        /// Centred on the Width by Height bounding box; `SnapPoints` and `ConvexParts` use the same
        /// centred frame.
        /// </summary>
        public List<V2> Outline = new List<V2>();
        /// <summary>
        /// Flat list of index triples into `Outline`.
        /// </summary>
        public List<int> Triangles = new List<int>();
        public List<V2> SnapPoints = new List<V2>();
        public List<List<V2>> ConvexParts = new List<List<V2>>();
    }
}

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
        /// <summary>
        /// Largest spacing between snap points along a bounding-box edge; `Build` uses half the
        /// edge length when that is smaller.
        /// </summary>
        public const double SnapStep = 0.25;

        public static readonly ShapeKind[] All = (ShapeKind[])System.Enum.GetValues(typeof(ShapeKind));
        public static readonly PaneSize[] Sizes = { PaneSize.Large, PaneSize.Medium, PaneSize.Small };
        /// <summary>
        /// Each `ShapeGeom` is built once per kind and size, and the same instance is returned to
        /// every caller, so a change made to it is seen by all later callers.
        /// </summary>
        private static readonly Dictionary<(ShapeKind, PaneSize), ShapeGeom> Cache = new Dictionary<(ShapeKind, PaneSize), ShapeGeom>();

        public static string PrefabName(ShapeKind k, PaneSize s)
        {
            // Example: Gable at Medium gives "sg_pane_gable_50", since the cast yields the enum's
            // number.
            return "sg_pane_" + k.ToString().ToLowerInvariant() + "_" + ((int)s).ToString();
        }

        public static int CircleSegments(PaneSize s)
        {
            // Full circles get 48, 32 or 24 segments; any other `PaneSize` value falls through to
            // 24. Half arcs use half of this and quarter arcs a quarter.
            if (s == PaneSize.Large) return 48;
            if (s == PaneSize.Medium) return 32;
            return 24;
        }

        public static ShapeGeom Get(ShapeKind k, PaneSize size)
        {
            // The lock covers both the lookup and the build, so concurrent callers build each pair
            // at most once.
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
            // Area measured in `Outline.UnitArea` and rounded to the nearest integer; a piece that
            // rounds to 0 still costs 1.
            return System.Math.Max(1, (int)System.Math.Round(Get(k, size).Area / Outline.UnitArea));
        }

        private static ShapeGeom Build(ShapeKind k, PaneSize size)
        {
            var bld = new Builder();
            // 1, 0.5 or 0.25 for Large, Medium and Small.
            var unit = (int)size / 100d;
            bld.seg = CircleSegments(size);
            bld.pts = new List<V2>();
            bld.key = new List<V2>();
            // The bounding box starts as a unit square; cases that don't fill it shrink width or
            // height.
            var width = unit;
            var height = unit;
            switch (k)
            {
                case ShapeKind.Square:
                    bld.add(0, 0);
                    bld.add(unit, 0);
                    bld.add(unit, unit);
                    bld.add(0, unit);
                    break;
                case ShapeKind.Strip:
                    height = unit / 2;
                    bld.add(0, 0);
                    bld.add(unit, 0);
                    bld.add(unit, height);
                    bld.add(0, height);
                    break;
                case ShapeKind.Lath:
                    height = unit / 4;
                    bld.add(0, 0);
                    bld.add(unit, 0);
                    bld.add(unit, height);
                    bld.add(0, height);
                    break;
                case ShapeKind.Triangle:
                    bld.add(0, 0);
                    bld.add(unit, 0);
                    bld.add(0, unit);
                    break;
                case ShapeKind.Gable:
                    bld.add(0, 0);
                    bld.add(unit, 0);
                    bld.add(unit / 2, unit);
                    break;
                case ShapeKind.LowGable:
                    height = unit / 2;
                    bld.add(0, 0);
                    bld.add(unit, 0);
                    bld.add(unit / 2, height);
                    break;
                case ShapeKind.Wedge:
                    width = unit / 2;
                    bld.add(0, 0);
                    bld.add(width, unit);
                    bld.add(0, unit);
                    break;
                case ShapeKind.Diamond:
                    bld.add(unit / 2, 0);
                    bld.add(unit, unit / 2);
                    bld.add(unit / 2, unit);
                    bld.add(0, unit / 2);
                    break;
                case ShapeKind.Circle:
                    // `arc` skips its first angle, so the angle-0 point is added here. `arc`'s
                    // last point lands on 2π, back at the start, and is removed from pts; its key
                    // copy stays, but `snap` drops near-duplicates. Large ends with 1 + 48 - 1 =
                    // 48 vertices.
                    bld.add(unit, unit / 2);
                    bld.arc(unit / 2, unit / 2, unit / 2, 0, 2 * System.Math.PI, bld.seg);
                    bld.pts.RemoveAt(bld.pts.Count - 1);
                    // The right-hand point is already a key from add, so only the other three
                    // compass points are added here.
                    bld.key.Add(new V2(unit / 2, unit));
                    bld.key.Add(new V2(0, unit / 2));
                    bld.key.Add(new V2(unit / 2, 0));
                    break;
                case ShapeKind.HalfCircle:
                    height = unit / 2;
                    bld.add(0, 0);
                    bld.add(unit, 0);
                    // Centred at (unit/2, 0): angle 0 is (unit, 0), already added, and angle π is
                    // (0, 0), which repeats the first vertex and is removed, leaving the base as
                    // the flat side.
                    bld.arc(unit / 2, 0, unit / 2, 0, System.Math.PI, bld.seg / 2);
                    bld.pts.RemoveAt(bld.pts.Count - 1);
                    bld.key.Add(new V2(unit / 2, height));
                    break;
                case ShapeKind.Quarter:
                    bld.add(0, 0);
                    bld.add(unit, 0);
                    // Quarter pie about the origin with `max(3, seg/4)` segments, 12 at Large. The
                    // arc ends at (0, unit), distinct from the first point, so nothing is removed.
                    bld.arc(0, 0, unit, 0, System.Math.PI / 2, bld.quarterSegments());
                    break;
                case ShapeKind.Spandrel:
                    bld.add(unit, 0);
                    bld.add(unit, unit);
                    bld.add(0, unit);
                    // Runs from π/2 down to 0, from (0, unit) back to (unit, 0), enclosing the
                    // region between the arc and the (unit, unit) corner. The endpoint repeats the
                    // first vertex and is removed.
                    bld.arc(0, 0, unit, System.Math.PI / 2, 0, bld.quarterSegments());
                    bld.pts.RemoveAt(bld.pts.Count - 1);
                    break;
                case ShapeKind.RoundArch:
                    bld.add(0, 0);
                    bld.add(unit, 0);
                    bld.add(unit, unit / 2);
                    // Semicircle centred at (unit/2, unit/2) from (unit, unit/2) round to (0,
                    // unit/2). Its top reaches y = unit, so height stays unit, and the closing
                    // edge runs down the left side.
                    bld.arc(unit / 2, unit / 2, unit / 2, 0, System.Math.PI, bld.seg / 2);
                    break;
                case ShapeKind.Lancet:
                    // Each flank has radius 1.25u and is centred 0.25u outside the opposite base
                    // corner. cos A = 0.75/1.25 = 0.6 and sin A = 0.8, so the arc centred at
                    // (-0.25u, 0) runs from (u, 0) to (-0.25u + 0.75u, u) = (0.5u, u), the apex.
                    // The second arc starts at that apex and ends at (0, 0), which is removed as a
                    // repeat.
                    var lancetR = 1.25 * unit;
                    var lancetA = System.Math.Atan2(unit, 0.75 * unit);
                    // At least 4 segments per flank: 12, 8 and 6 for Large, Medium and Small.
                    var lancetN = System.Math.Max(4, bld.seg / 4);
                    bld.add(0, 0);
                    bld.add(unit, 0);
                    bld.arc(-0.25 * unit, 0, lancetR, 0, lancetA, lancetN);
                    bld.arc(1.25 * unit, 0, lancetR, System.Math.PI - lancetA, System.Math.PI, lancetN);
                    bld.pts.RemoveAt(bld.pts.Count - 1);
                    break;
                case ShapeKind.ArchSpandrel:
                    var archR = 1.25 * unit;
                    var archA = System.Math.Atan2(unit, 0.75 * unit);
                    var archN = System.Math.Max(4, bld.seg / 4);
                    width = unit / 2;
                    bld.add(0, 0);
                    // The same circle as the Lancet's left flank, traced from (0, 0) up to the
                    // apex (0.5u, u). With the top edge and the closing edge down x = 0, it
                    // encloses the sliver left of that flank.
                    bld.arc(1.25 * unit, 0, archR, System.Math.PI, System.Math.PI - archA, archN);
                    bld.add(0, unit);
                    break;
            }

            var g = new ShapeGeom { Kind = k, Size = size, Width = width, Height = height };
            // Centre of the bounding box; `local` and `snap` subtract it so outlines and snap
            // points sit around the origin.
            bld.c = new V2(width / 2, height / 2);
            g.Outline = bld.pts.Select(bld.local).ToList();
            // Trace direction differs between cases, so orientation is fixed here; `Triangulate`
            // and `ConvexParts` expect positive signed area.
            if (Poly.SignedArea(g.Outline) < 0)
                g.Outline.Reverse();
            g.Area = Poly.SignedArea(g.Outline);
            g.Triangles = Poly.Triangulate(g.Outline);

            bld.snaps = new List<V2>();
            // Snap points lie on the bounding-box rectangle, not on the outline, so a Circle also
            // gets points at its box corners.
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
                // Spacing is `SnapStep` or half the edge, whichever is smaller, so each edge gets
                // at least two points. A Large unit edge gives 1/0.25 = 4; a Small one gives
                // 0.25/0.125 = 2. i stops before steps, so each edge's end point comes from the
                // next edge's start.
                var steps = System.Math.Max(1, (int)System.Math.Round(len / System.Math.Min(SnapStep, len / 2)));
                for (var i = 0; i < steps; i++)
                    bld.snap(p0 + (p1 - p0) * ((double)i / steps));
            }
            // Keys are added after the box points; `snap`'s near-duplicate check skips keys that
            // already sit on the box, such as square corners.
            foreach (var p in bld.key)
                bld.snap(p);
            g.SnapPoints = bld.snaps;

            g.ConvexParts = Poly.ConvexParts(g.Outline);
            return g;
        }

        /// Split a polygon into convex pieces by fanning from the vertex that
        /// sees all others best, merging fan triangles while they stay convex.
        internal static List<List<V2>> ConvexFan(List<V2> outline)
        {
            var parts = new List<List<V2>>();
            var count = outline.Count;
            var apex = 0;
            var best = double.MinValue;
            for (var i = 0; i < count; i++)
            {
                // worst is the smallest `V2.Cross` over the fan triangles this apex would form
                // with consecutive pairs of the other vertices. The apex with the largest worst is
                // kept.
                var worst = double.MaxValue;
                for (var j = 1; j < count - 1; j++)
                    worst = System.Math.Min(worst, V2.Cross(outline[(i + j) % count] - outline[i], outline[(i + j + 1) % count] - outline[i]));
                if (worst > best)
                {
                    best = worst;
                    apex = i;
                }
            }
            // No vertex sees every other one: a fan would fold back over the outside, so the
            // ear-clipped triangles are the parts.
            if (best < -1e-9)
            {
                var tris = Poly.Triangulate(outline);
                for (var t = 0; t < tris.Count; t += 3)
                    parts.Add(new List<V2> { outline[tris[t]], outline[tris[t + 1]], outline[tris[t + 2]] });
                return parts;
            }

            var origin = outline[apex];
            List<V2> current = null;
            // Walks the fan triangles (origin, p0, p1) in order. Appending p1 to current extends
            // the fan while the part stays convex; otherwise the part is closed and a new triangle
            // starts. An outline with fewer than three points yields no parts.
            for (var j = 1; j < count - 1; j++)
            {
                var p0 = outline[(apex + j) % count];
                var p1 = outline[(apex + j + 1) % count];
                if (current != null)
                {
                    var grown = new List<V2>(current) { p1 };
                    // `IsConvex` also checks the closing corner back at origin, so the grown part
                    // stays a valid convex polygon.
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

        /// <summary>
        /// Scratch state for one `Build` call: pts is the outline in trace order and key holds
        /// vertices also used as snap points. seg is the full-circle segment count, c is the centre
        /// that `local` and `snap` subtract, and snaps collects the snap points.
        /// </summary>
        private sealed class Builder
        {
            public List<V2> pts;
            public List<V2> key;
            public int seg;
            public V2 c;
            public List<V2> snaps;

            /// <summary>
            /// Every point becomes a key unless isKey is false, which only `arc` passes, for its
            /// intermediate points.
            /// </summary>
            public void add(double x, double y, bool isKey = true)
            {
                this.pts.Add(new V2(x, y));
                if (isKey)
                    this.key.Add(new V2(x, y));
            }

            public void arc(double cx, double cy, double r, double a0, double a1, int n)
            {
                // i starts at 1, so the point at a0 is never emitted and must already have been
                // added. Only the final point, at a1, becomes a key. Example: n = 4 over 0..π
                // emits points at π/4, π/2, 3π/4 and π.
                for (var i = 1; i <= n; i++)
                {
                    var a = a0 + (a1 - a0) * i / n;
                    this.add(cx + r * System.Math.Cos(a), cy + r * System.Math.Sin(a), i == n);
                }
            }

            public int quarterSegments()
            {
                // 12, 8 and 6 for Large, Medium and Small.
                return System.Math.Max(3, this.seg / 4);
            }

            public V2 local(V2 p)
            {
                return p - this.c;
            }

            public void snap(V2 p)
            {
                p -= this.c;
                // Points within 1e-6 of one already collected are dropped, so shared corners and
                // repeated keys appear once.
                if (!this.snaps.Any(q => (q - p).Length < 1e-6))
                    this.snaps.Add(p);
            }
        }
    }
}
