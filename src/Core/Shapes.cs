using System;
using System.Collections.Generic;

namespace ChurchGlass.Core {
    // Plane geometry helpers, no Unity references, so it compiles and tests
    // on its own. Shapes store their local XY outline plus a triangulation.
    public readonly struct V2 {
        public readonly double X, Y;
        public V2(double x, double y) { X = x; Y = y; }
        public static V2 operator +(V2 a, V2 b) { return new V2(a.X + b.X, a.Y + b.Y); }
        public static V2 operator -(V2 a, V2 b) { return new V2(a.X - b.X, a.Y - b.Y); }
        public static V2 operator *(V2 a, double k) { return new V2(a.X * k, a.Y * k); }
        public double Length { get { return Math.Sqrt(X * X + Y * Y); } }
        public V2 Normalized {
            get {
                double l = Length;
                return l < 1e-12 ? new V2(0, 0) : new V2(X / l, Y / l);
            }
        }
        // Left normal, positive Y for a rightwards edge.
        public V2 Left { get { return new V2(-Y, X); } }
        public static double Dot(V2 a, V2 b) { return a.X * b.X + a.Y * b.Y; }
        public static double Cross(V2 a, V2 b) { return a.X * b.Y - a.Y * b.X; }
        public override string ToString() { return string.Format("({0:0.###}, {1:0.###})", X, Y); }
    }

    public static class Poly {
        public static double SignedArea(IList<V2> p) {
            double a = 0;
            // Positive for anticlockwise outlines.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) a += V2.Cross(p[j], p[i]);
            return a * 0.5;
        }

        // Even-odd ray casting along the +X direction.
        public static bool Contains(IList<V2> p, V2 q) {
            bool inside = false;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) {
                // The half-open Y test counts a vertex on the ray once and also keeps the division
                // away from horizontal edges.
                if ((p[i].Y > q.Y) != (p[j].Y > q.Y) &&
                    q.X < (p[j].X - p[i].X) * (q.Y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X) inside = !inside;
            }
            return inside;
        }

        // Distance from a point to the nearest outline segment.
        public static double EdgeDistance(IList<V2> p, V2 q) {
            double best = double.MaxValue;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) best = Math.Min(best, SegmentDistance(p[j], p[i], q));
            return best;
        }

        public static double SegmentDistance(V2 a, V2 b, V2 q) {
            V2 d = b - a;
            double l2 = V2.Dot(d, d);
            // A zero-length segment measures to its start point.
            double t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, V2.Dot(q - a, d) / l2));
            return (a + d * t - q).Length;
        }

        // Ear clipping for a simple anticlockwise polygon, the result holds
        // the triangle indices. Shapes here are small, so O(n^2) is irrelevant.
        public static List<int> Triangulate(IList<V2> p) {
            var tris = new List<int>();
            var idx = new List<int>();
            for (int i = 0; i < p.Count; i++) idx.Add(i);
            // Guard bounds the loop if no ear or collinear vertex can be found in a malformed
            // outline.
            int guard = p.Count * p.Count + 10;
            while (idx.Count > 3 && guard-- > 0) {
                int bestEar = -1;
                double bestScore = -1;
                for (int k = 0; k < idx.Count; k++) {
                    int ia = idx[(k + idx.Count - 1) % idx.Count];
                    int ib = idx[k];
                    int ic = idx[(k + 1) % idx.Count];
                    // Reflex or collinear corners cannot be ears for an anticlockwise outline.
                    if (V2.Cross(p[ib] - p[ia], p[ic] - p[ib]) <= 1e-12) continue;
                    bool contains = false;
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
                // With no valid ear, a collinear vertex is dropped without emitting a triangle; if
                // none exists the loop ends and the result is partial.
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
                int a = idx[(bestEar + idx.Count - 1) % idx.Count];
                int b = idx[bestEar];
                int c = idx[(bestEar + 1) % idx.Count];
                tris.Add(a); tris.Add(b); tris.Add(c);
                idx.RemoveAt(bestEar);
            }
            // The last triangle is emitted only if it has positive area.
            if (idx.Count == 3 && V2.Cross(p[idx[1]] - p[idx[0]], p[idx[2]] - p[idx[1]]) > 1e-12) {
                tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]);
            }
            return tris;
        }

        private static double MinAngleScore(V2 a, V2 b, V2 c) {
            double ab = (b - a).Length, bc = (c - b).Length, ca = (a - c).Length;
            double area = Math.Abs(V2.Cross(b - a, c - a));
            double longest = Math.Max(ab, Math.Max(bc, ca));
            // Area over the squared longest edge, higher for rounder triangles and near zero for
            // slivers.
            return longest < 1e-12 ? 0 : area / (longest * longest);
        }

        private static bool InTriangle(V2 q, V2 a, V2 b, V2 c) {
            double d1 = V2.Cross(b - a, q - a);
            double d2 = V2.Cross(c - b, q - b);
            double d3 = V2.Cross(a - c, q - c);
            // Points on an edge count as inside, so a vertex touching the ear blocks it.
            return d1 >= -1e-12 && d2 >= -1e-12 && d3 >= -1e-12;
        }

        // True for convex anticlockwise outlines.
        public static bool IsConvex(IList<V2> p) {
            for (int i = 0; i < p.Count; i++) {
                V2 a = p[(i + p.Count - 1) % p.Count];
                V2 b = p[i];
                V2 c = p[(i + 1) % p.Count];
                // Small tolerance lets nearly collinear points pass as convex.
                if (V2.Cross(b - a, c - b) < -1e-9) return false;
            }
            return true;
        }
    }

    // One cut piece: its size, outline, triangulation, snap points and
    // convex parts.
    public sealed class ShapeGeom {
        public ShapeKind Kind;
        public PaneSize Size;
        public double Width, Height;
        /// <summary>
        /// Size's numeric value is the edge length in hundredths, e.g. 50 gives 0.5.
        /// </summary>
        public double Edge { get { return (int)Size / 100.0; } }
        public double Area;
        public List<V2> Outline = new List<V2>();
        public List<int> Triangles = new List<int>();
        public List<V2> SnapPoints = new List<V2>();
        public List<List<V2>> ConvexParts = new List<List<V2>>();
    }
}
