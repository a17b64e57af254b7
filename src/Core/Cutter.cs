using System;
using System.Collections.Generic;
using System.Linq;

namespace ChurchGlass.Core
{
    /// <summary>
    /// A cutting path: an ordered list of points that is open at its ends or returns on
    /// itself, in the pane's plane (metres). A path either counts as a transverse chord
    /// (it ends on the outline) or breaks the glass out at the spot (interior loop).
    /// </summary>
    public sealed class CutPath
    {
        public readonly List<V2> Points;
        public readonly bool Closed;

        public CutPath(List<V2> points, bool closed)
        {
            Points = points;
            Closed = closed;
        }

        /// <summary>Straight chord through a point at an angle, halfLength each way.</summary>
        public static CutPath Line(V2 through, double angleDeg, double halfLength)
        {
            // The chord is 2 × halfLength long and centred on through.
            V2 d = Dir(angleDeg);
            return new CutPath(new List<V2> { through - d * halfLength, through + d * halfLength }, false);
        }

        public static CutPath Segment(V2 a, V2 b) => new CutPath(new List<V2> { a, b }, false);

        /// <summary>
        /// Shares its vertices with any Arc of the same centre and radius, since both use OnCircle
        /// with the same count.
        /// </summary>
        public static CutPath Circle(V2 c, double r)
        {
            int n = Cutter.CircleSegments(r);
            var pts = new List<V2>(n);
            for (int k = 0; k < n; k++)
            {
                pts.Add(OnCircle(c, r, k, n));
            }
            return new CutPath(pts, true);
        }

        /// <summary>
        /// Runs counter-clockwise from a0Deg to a1Deg. Inner points are the full-circle vertices
        /// strictly between the ends, so the arc lies on the same polygon as Circle(c, r).
        /// </summary>
        public static CutPath Arc(V2 c, double r, double a0Deg, double a1Deg)
        {
            int n = Cutter.CircleSegments(r);
            double step = 360.0 / n;
            var pts = new List<V2> { c + Dir(a0Deg) * r };
            // First vertex past a0Deg; the 1e-9 keeps an end that falls on a vertex from being
            // added twice. Example: r = 0.5 gives n = 48 and a step of 7.5 degrees, so an arc from
            // 0 to 180 takes vertices 1 to 23 between its two ends.
            int lo = (int)Math.Floor(a0Deg / step + 1e-9) + 1;
            int hi = (int)Math.Ceiling(a1Deg / step - 1e-9) - 1;
            // When no vertex lies strictly between the ends, lo exceeds hi and only the two ends
            // remain.
            for (int k = lo; k <= hi; k++)
            {
                pts.Add(OnCircle(c, r, k, n));
            }
            pts.Add(c + Dir(a1Deg) * r);
            return new CutPath(pts, false);
        }

        /// <summary>Vertex k of an N-sided polygon inscribed on radius r. Angles that are
        /// multiples of 90 degrees are snapped to the axes exactly, so reflected copies of the
        /// same arc coincide to the last bit.</summary>
        public static V2 OnCircle(V2 c, double r, int k, int n)
        {
            // Wraps k into 0..n-1, also for the negative k that Arc can pass.
            k = ((k % n) + n) % n;
            // The vertex lies on an axis exactly when 4k is a multiple of n. CircleSegments always
            // gives a multiple of 16, so all four axis points are vertices.
            if (k * 4 % n == 0)
            {
                switch (k * 4 / n)
                {
                    case 0: return new V2(c.X + r, c.Y);
                    case 1: return new V2(c.X, c.Y + r);
                    case 2: return new V2(c.X - r, c.Y);
                    case 3: return new V2(c.X, c.Y - r);
                }
            }
            double a = 2 * Math.PI * k / n;
            return new V2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
        }

        public static V2 Dir(double deg)
        {
            // Reduced to 0..360 so the axis tests below also catch angles such as -90 or 450.
            double d = ((deg % 360) + 360) % 360;
            if (Math.Abs(d) < 1e-12) return new V2(1, 0);
            if (Math.Abs(d - 90) < 1e-12) return new V2(0, 1);
            if (Math.Abs(d - 180) < 1e-12) return new V2(-1, 0);
            if (Math.Abs(d - 270) < 1e-12) return new V2(0, -1);
            double r = deg * Math.PI / 180.0;
            return new V2(Math.Cos(r), Math.Sin(r));
        }

        public CutPath Map(Func<V2, V2> f)
        {
            return new CutPath(Points.Select(f).ToList(), Closed);
        }

        /// <summary>Straight pieces, including the closing edge of a returning path.</summary>
        public IEnumerable<(V2 A, V2 B)> Segments()
        {
            int n = Points.Count;
            for (int i = 0; i + 1 < n; i++)
            {
                yield return (Points[i], Points[i + 1]);
            }
            // A two-point path marked closed gets no closing edge, which would only retrace its
            // one segment.
            if (Closed && n > 2)
            {
                yield return (Points[n - 1], Points[0]);
            }
        }
    }

    /// <summary>
    /// Cutting a pane outline by planar paths: chords that end on the outline and
    /// return loops that take a window out of the middle. Both go through the same
    /// planar-subdivision pass; a loop that touches no edge is joined to the outline by
    /// horizontal chords from its leftmost and rightmost points and the pass is run again.
    /// </summary>
    public static class Cutter
    {
        public const double MergeEps = 1e-6;      // vertices this close are one vertex
        public const double MinWidth = 0.004;     // 4 mm across the narrowest bit of a piece

        /// <summary>
        /// Widest polygonal error allowed on a glazing line: a point of a glazing curve is
        /// never more than this far from the polygon that stands in for it.
        /// </summary>
        public const double MaxSagitta = 0.0012;

        /// <summary>Segment count for a full circle of radius r: enough to stay within
        /// MaxSagitta of the arc, rounded up to a multiple of 16 and held between 32 and 256.</summary>
        public static int CircleSegments(double r)
        {
            // Keeps the Acos argument at 0.5 or more; for r under half of MaxSagitta it would fall
            // below -1 and give NaN.
            if (r <= 0.0024) return 16;
            // Widest angle a chord may span while its sagitta r(1 - cos(step/2)) stays within
            // MaxSagitta. Example: r = 0.5 gives about 0.139 rad and 46 segments, rounded up to
            // 48; r = 4 gives 129, rounded up to 144.
            double step = 2.0 * Math.Acos(1.0 - Cutter.MaxSagitta / r);
            int s = (int)Math.Ceiling(2 * Math.PI / step);
            s = (s + 15) / 16 * 16;       // 22.5 degrees is always a whole number of steps
            return Math.Max(32, Math.Min(256, s));
        }

        public enum Outcome { Split, Untouched, Failed }

        // ------------------------------------------------------------------
        public static Outcome Split(IList<V2> outline, IList<CutPath> paths,
                                    out List<List<V2>> parts)
        {
            // parts stays null unless the result is Split.
            parts = null;
            var cleaned = Clean(outline);
            if (cleaned.Count < 3) return Outcome.Failed;

            // A copy, so the joining chords added below never reach the caller's list.
            var cuts = new List<CutPath>(paths);
            // Each pass joins every enclosed loop to the outline by two chords; a loop still
            // enclosed on the fourth pass fails the cut.
            for (int pass = 0; pass < 4; pass++)
            {
                var g = new Graph(cleaned);
                foreach (var p in cuts) g.AddCut(p);
                g.Resolve();

                var inner = g.InnerLoops();
                List<List<V2>> faces = null;
                // Faces also appends the clockwise pieces of pinched walks to inner. A hole found
                // only that way is joined up on the next pass like an enclosed loop, and this
                // pass's faces are dropped.
                if (inner.Count == 0 && !g.Faces(out faces, inner)) return Outcome.Failed;
                if (inner.Count > 0)
                {
                    if (pass == 3) return Outcome.Failed;
                    // Chords from the leftmost and rightmost point of each loop out past the
                    // outline join the loop to the edge.
                    double span = Span(cleaned) * 2 + 1.0;
                    foreach (var loop in inner)
                    {
                        // Rays go right from the rightmost point and left from the leftmost, so
                        // neither meets its own loop again. Ties on X take the lower point.
                        var r = loop.OrderByDescending(q => q.X).ThenBy(q => q.Y).First();
                        var l = loop.OrderBy(q => q.X).ThenBy(q => q.Y).First();
                        cuts.Add(CutPath.Segment(l, l - new V2(span, 0)));
                        cuts.Add(CutPath.Segment(r, r + new V2(span, 0)));
                    }
                    continue;
                }

                // Slivers under MinWidth are dropped, so the kept parts can cover less than the
                // outline.
                var kept = faces.Where(f => Width(f) >= MinWidth).ToList();
                // One piece or none left means the cuts did not divide the pane into usable parts.
                if (kept.Count <= 1) return Outcome.Untouched;
                parts = kept;
                return Outcome.Split;
            }
            return Outcome.Failed;
        }

        /// <summary>Share total indivisible units between pieces in proportion to their areas,
        /// by largest remainder (Hare quota), so they always add up to total.</summary>
        public static int[] ShareUnits(int total, IList<double> areas)
        {
            int n = areas.Count;
            var k = new int[n];
            // With no pieces or nothing to share, every count is zero.
            if (n == 0 || total <= 0) return k;
            double sum = areas.Sum();
            // A zero total area gives every unit to the first piece.
            if (sum <= 0) { k[0] = total; return k; }
            var rem = new double[n];
            int used = 0;
            for (int i = 0; i < n; i++)
            {
                // Example: 10 units over areas 1, 1, 1 gives 3.33 each and floors of 3, 3, 3. The
                // one unit left goes to the first piece, because equal remainders and areas keep
                // index order.
                double q = total * areas[i] / sum;
                k[i] = (int)Math.Floor(q);
                rem[i] = q - k[i];
                used += k[i];
            }
            // total - used lies in 0..n-1, because each floor drops less than one unit.
            foreach (int i in Enumerable.Range(0, n).OrderByDescending(i => rem[i])
                                        .ThenByDescending(i => areas[i]).Take(total - used))
                k[i]++;
            return k;
        }

        /// <summary>Twice the area over the perimeter: about the width of a long strip.</summary>
        public static double Width(IList<V2> p)
        {
            double per = 0;
            // j trails i and starts on the last point, so the closing edge is counted. Example: a
            // 1 m by 4 mm strip gives 0.008 / 2.008, about 3.98 mm, just under MinWidth.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) per += (p[i] - p[j]).Length;
            // An empty or collapsed polygon has width 0.
            return per < 1e-12 ? 0 : 2 * Math.Abs(Poly.SignedArea(p)) / per;
        }

        private static double Span(IList<V2> o)
        {
            double min = o.Min(q => q.X), max = o.Max(q => q.X);
            double minY = o.Min(q => q.Y), maxY = o.Max(q => q.Y);
            return Math.Max(max - min, maxY - minY);
        }

        public static List<V2> Clean(IList<V2> p)
        {
            var o = new List<V2>();
            // Drops points within MergeEps of the one kept before them.
            foreach (var v in p)
                if (o.Count == 0 || (o[o.Count - 1] - v).Length > MergeEps) o.Add(v);
            while (o.Count > 1 && (o[0] - o[o.Count - 1]).Length <= MergeEps) o.RemoveAt(o.Count - 1);
            if (o.Count >= 3 && Poly.SignedArea(o) < 0) o.Reverse();   // counter-clockwise
            return o;
        }

        // ------------------------------------------------------------------
        private sealed class Graph
        {
            /// <summary>
            /// The outline and all cut segments, split at every crossing into one planar graph with
            /// shared vertices.
            /// </summary>
            private readonly List<V2> _outline;
            private readonly List<V2> _verts = new List<V2>();
            private readonly Dictionary<(long, long), List<int>> _grid = new Dictionary<(long, long), List<int>>();
            private readonly List<(V2 A, V2 B, bool Boundary)> _segs = new List<(V2, V2, bool)>();
            private readonly HashSet<(int, int)> _edges = new HashSet<(int, int)>();
            private readonly HashSet<int> _boundaryVerts = new HashSet<int>();
            private readonly double _minX, _minY, _maxX, _maxY;

            public Graph(List<V2> outline)
            {
                _outline = outline;
                for (int i = 0; i < outline.Count; i++)
                    _segs.Add((outline[i], outline[(i + 1) % outline.Count], true));
                // Padded by 1e-4 so cuts that lie along the outline or just touch it are not
                // discarded by AddCut.
                _minX = outline.Min(q => q.X) - 1e-4; _maxX = outline.Max(q => q.X) + 1e-4;
                _minY = outline.Min(q => q.Y) - 1e-4; _maxY = outline.Max(q => q.Y) + 1e-4;
            }

            public void AddCut(CutPath p)
            {
                foreach (var s in p.Segments())
                {
                    // Shorter pieces would merge into a single vertex. Skipping them also keeps
                    // Intersect from dividing by a zero length.
                    if ((s.B - s.A).Length < MergeEps) continue;
                    // a cut wide of the pane never reaches it; also keeps the vertex grid small
                    if (Math.Max(s.A.X, s.B.X) < _minX || Math.Min(s.A.X, s.B.X) > _maxX) continue;
                    if (Math.Max(s.A.Y, s.B.Y) < _minY || Math.Min(s.A.Y, s.B.Y) > _maxY) continue;
                    _segs.Add((s.A, s.B, false));
                }
            }

            private int Vertex(V2 p)
            {
                // Cells are wider than MergeEps, so any vertex within MergeEps lies in the 3 × 3
                // cells around p. The first match is returned, not the nearest.
                const double cell = MergeEps * 10;
                long cx = (long)Math.Floor(p.X / cell), cy = (long)Math.Floor(p.Y / cell);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        if (_grid.TryGetValue((cx + dx, cy + dy), out var cand))
                            foreach (int i in cand)
                                if ((_verts[i] - p).Length <= MergeEps) return i;
                _verts.Add(p);
                int id = _verts.Count - 1;
                if (!_grid.TryGetValue((cx, cy), out var l)) _grid[(cx, cy)] = l = new List<int>();
                l.Add(id);
                return id;
            }

            public void Resolve()
            {
                int m = _segs.Count;
                var ts = new List<double>[m];
                // Every segment keeps its own ends, so endpoints become vertices even where
                // nothing crosses.
                for (int i = 0; i < m; i++) ts[i] = new List<double> { 0, 1 };

                // bounding boxes first, so pairs far apart are skipped cheaply
                var box = new(double, double, double, double)[m];
                for (int i = 0; i < m; i++)
                {
                    var s = _segs[i];
                    // Padded by MergeEps so pairs that only touch within tolerance still reach
                    // Intersect.
                    box[i] = (Math.Min(s.A.X, s.B.X) - MergeEps, Math.Min(s.A.Y, s.B.Y) - MergeEps,
                              Math.Max(s.A.X, s.B.X) + MergeEps, Math.Max(s.A.Y, s.B.Y) + MergeEps);
                }
                for (int i = 0; i < m; i++)
                    for (int k = i + 1; k < m; k++)
                    {
                        // Outline edges are not tested against each other; their shared corners
                        // come from the 0 and 1 parameters.
                        if (_segs[i].Boundary && _segs[k].Boundary) continue;
                        if (box[i].Item3 < box[k].Item1 || box[k].Item3 < box[i].Item1 ||
                            box[i].Item4 < box[k].Item2 || box[k].Item4 < box[i].Item2) continue;
                        Intersect(_segs[i].A, _segs[i].B, _segs[k].A, _segs[k].B, ts[i], ts[k]);
                    }

                for (int i = 0; i < m; i++)
                {
                    var (P1, P2, boundary) = _segs[i];
                    var tt = ts[i];
                    // Sorted so that consecutive parameters give consecutive sub-edges.
                    tt.Sort();
                    int prev = -1; V2 prevP = P1;
                    foreach (double t in tt)
                    {
                        var q = P1 + (P2 - P1) * t;
                        int v = Vertex(q);
                        // Parameters that merge into the same vertex give no edge.
                        if (prev >= 0 && v != prev)
                        {
                            // Outline pieces are always kept. A cut piece is kept only when its
                            // midpoint is inside the outline and it or one of its ends lies off
                            // the outline (midpoint more than 2 × MergeEps from its edges, or an
                            // end more than MergeEps), which drops parts outside the pane and
                            // parts lying on the outline.
                            if (boundary)
                            {
                                AddEdge(prev, v);
                                // These vertices seed the search in InnerLoops.
                                _boundaryVerts.Add(prev); _boundaryVerts.Add(v);
                            }
                            else if (Poly.Contains(_outline, (prevP + q) * 0.5) &&
                                     (Poly.EdgeDistance(_outline, (prevP + q) * 0.5) > MergeEps * 2 ||
                                      Poly.EdgeDistance(_outline, prevP) > MergeEps ||
                                      Poly.EdgeDistance(_outline, q) > MergeEps))
                            {
                                AddEdge(prev, v);
                            }
                        }
                        prev = v; prevP = q;
                    }
                }

                // Runs after all edges exist, since a dead end is only known once every crossing
                // is in.
                Prune();
            }

            private void AddEdge(int a, int b)
            {
                if (a == b) return;
                // Stored with the lower index first, so an edge produced by overlapping segments
                // is kept once.
                _edges.Add(a < b ? (a, b) : (b, a));
            }

            private Dictionary<int, List<int>> Adjacency()
            {
                var adj = new Dictionary<int, List<int>>();
                foreach (var (a, b) in _edges)
                {
                    if (!adj.TryGetValue(a, out var la)) adj[a] = la = new List<int>();
                    if (!adj.TryGetValue(b, out var lb)) adj[b] = lb = new List<int>();
                    la.Add(b); lb.Add(a);
                }
                return adj;
            }

            /// <summary>Remove dead-end spurs: chords whose free end lies on no crossing.</summary>
            private void Prune()
            {
                var adj = Adjacency();
                // Removing a dead end's edge can leave its neighbour as the next dead end, so a
                // chord that stops short is removed back to its last crossing. Closed loops never
                // reach degree one and stay.
                var q = new Queue<int>(adj.Where(kv => kv.Value.Count == 1).Select(kv => kv.Key));
                while (q.Count > 0)
                {
                    int v = q.Dequeue();
                    // Skips a vertex whose degree has since dropped to zero, as when both ends of
                    // a lone edge were queued.
                    if (!adj.TryGetValue(v, out var nb) || nb.Count != 1) continue;
                    int u = nb[0];
                    _edges.Remove(v < u ? (v, u) : (u, v));
                    nb.Clear();
                    adj[u].Remove(v);
                    if (adj[u].Count == 1) q.Enqueue(u);
                }
            }

            /// <summary>Components of edges that touch no outline vertex: a cut taken clean inside.</summary>
            public List<List<V2>> InnerLoops()
            {
                var adj = Adjacency();
                var reached = new HashSet<int>();
                // Floods out from the outline. Vertices not reached belong to cuts with no path to
                // the edge.
                var stack = new Stack<int>(_boundaryVerts.Where(adj.ContainsKey));
                foreach (int v in stack) reached.Add(v);
                while (stack.Count > 0)
                {
                    int v = stack.Pop();
                    foreach (int n in adj[v]) if (reached.Add(n)) stack.Push(n);
                }
                var loops = new List<List<V2>>();
                foreach (int start in adj.Keys)
                {
                    if (reached.Contains(start)) continue;
                    // Points come in visit order, not in order along the loop; Split uses only the
                    // extremes.
                    var comp = new List<V2>(); stack.Push(start); reached.Add(start);
                    while (stack.Count > 0)
                    {
                        int v = stack.Pop(); comp.Add(_verts[v]);
                        foreach (int n in adj[v]) if (reached.Add(n)) stack.Push(n);
                    }
                    loops.Add(comp);
                }
                return loops;
            }

            /// <summary>Walk each face to its left: u->v turns left past the vertex we came from.</summary>
            public bool Faces(out List<List<V2>> faces, List<List<V2>> holes)
            {
                faces = new List<List<V2>>();
                var adj = Adjacency();
                foreach (var kv in adj)
                {
                    var v = _verts[kv.Key];
                    // Neighbours are sorted counter-clockwise by direction, from -π up to π.
                    kv.Value.Sort((x, y) => Angle(_verts[x] - v).CompareTo(Angle(_verts[y] - v)));
                }
                var used = new HashSet<(int, int)>();
                foreach (var kv in adj)
                    foreach (int v in kv.Value)
                    {
                        if (used.Contains((kv.Key, v))) continue;
                        int prev = kv.Key, cur = v;
                        var loop = new List<int>();
                        // Each directed edge is walked at most once, so no face can take more than
                        // twice the edge count; the guard stops a longer walk.
                        int guard = _edges.Count * 2 + 4;
                        // The walk ends when it comes back to a directed edge already taken, which
                        // closes the face.
                        while (used.Add((prev, cur)) && guard-- > 0)
                        {
                            loop.Add(prev);
                            var nb = adj[cur];
                            int idx = nb.IndexOf(prev);
                            int next = nb[(idx - 1 + nb.Count) % nb.Count];   // angle just less than the incoming direction's reverse
                            prev = cur; cur = next;
                        }
                        // Too few vertices to enclose any area.
                        if (loop.Count < 3) continue;
                        var pts = loop.Select(i => _verts[i]).ToList();
                        if (Poly.SignedArea(pts) <= 1e-12) continue;   // the outer rim runs clockwise
                        // A loop that passes a vertex twice is split there; clockwise pieces are holes.
                        bool pinched = loop.Distinct().Count() != loop.Count;
                        if (!pinched) { faces.Add(pts); continue; }
                        foreach (var f in SplitPinched(loop))
                        {
                            var fp = f.Select(i => _verts[i]).ToList();
                            double a = Poly.SignedArea(fp);
                            if (a < -1e-9) holes.Add(fp);
                            else if (a > 1e-12) faces.Add(fp);
                        }
                    }
                return true;
            }

            /// <summary>Cut a loop apart at every vertex the walk meets twice; what is left,
            /// if it has at least three vertices, is the last piece.</summary>
            private static List<List<int>> SplitPinched(List<int> loop)
            {
                var pieces = new List<List<int>>();
                var cut = new List<int>();
                var cutAt = new Dictionary<int, int>();
                foreach (int v in loop)
                {
                    // Example: a walk a, b, c, b, d gives the piece b, c, which has no area and is
                    // later dropped, and it leaves a, b, d.
                    if (cutAt.TryGetValue(v, out int s))
                    {
                        // The stretch since v's first visit is a closed sub-loop. It is taken out,
                        // and v stays as the join.
                        pieces.Add(cut.GetRange(s, cut.Count - s));
                        for (int k = s; k < cut.Count; k++) cutAt.Remove(cut[k]);
                        cut.RemoveRange(s, cut.Count - s);
                    }
                    cutAt[v] = cut.Count;
                    cut.Add(v);
                }
                // Pieces split off above can have fewer than three vertices; Faces drops them by
                // area.
                if (cut.Count >= 3) pieces.Add(cut);
                return pieces;
            }

            private static double Angle(V2 d) => Math.Atan2(d.Y, d.X);

            /// <summary>Crossings, and the end points of collinear overlaps, as parameters on both segments.</summary>
            private static void Intersect(V2 p, V2 p2, V2 q, V2 q2, List<double> tp, List<double> tq)
            {
                var r = p2 - p; var s = q2 - q;
                // Both lengths are nonzero, because AddCut skips shorter cuts and Clean keeps
                // outline corners more than MergeEps apart.
                double lr = r.Length, ls = s.Length;
                void OnP(V2 x)
                {
                    double t = V2.Dot(x - p, r) / (lr * lr);
                    // Dividing MergeEps by lr turns the distance tolerance into a parameter
                    // tolerance; results are clamped to the segment.
                    if (t > -MergeEps / lr && t < 1 + MergeEps / lr) tp.Add(Math.Max(0, Math.Min(1, t)));
                }
                void OnQ(V2 x)
                {
                    double u = V2.Dot(x - q, s) / (ls * ls);
                    if (u > -MergeEps / ls && u < 1 + MergeEps / ls) tq.Add(Math.Max(0, Math.Min(1, u)));
                }

                double den = V2.Cross(r, s);
                var d = q - p;
                // The segments count as crossing unless the sine of the angle between them is
                // below 1e-12.
                if (Math.Abs(den) > 1e-12 * lr * ls)
                {
                    double t = V2.Cross(d, s) / den, u = V2.Cross(d, r) / den;
                    double tt = MergeEps / lr, uu = MergeEps / ls;
                    if (t < -tt || t > 1 + tt || u < -uu || u > 1 + uu) return;
                    tp.Add(Math.Max(0, Math.Min(1, t)));
                    tq.Add(Math.Max(0, Math.Min(1, u)));
                    return;
                }
                if (Math.Abs(V2.Cross(d, r)) / lr > MergeEps) return;   // parallel, not collinear
                // Collinear overlap: each end that lies on the other segment becomes a split point
                // there.
                OnP(q); OnP(q2); OnQ(p); OnQ(p2);
            }
        }
    }
}
