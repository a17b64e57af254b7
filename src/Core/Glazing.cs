using System;
using System.Collections.Generic;
using System.Linq;

namespace ChurchGlass.Core
{
    /// <summary>
    /// A glazing line before it is cut to the panel: the shape as drawn, in pane-local
    /// planform coordinates (metres, plane = wall plane).
    /// </summary>
    public static class Glazing
    {
        /// <summary>Snap grid for drawn corners: 12.5 cm.</summary>
        public const double Grid = 0.125;

        /// <summary>A corner already laid down within this distance of the cursor snaps onto it
        /// instead of onto the grid, so corners that sit off-grid can be joined.</summary>
        public const double CornerSnap = 0.05;

        /// <summary>Angles a cut can be laid at, degrees from horizontal: multiples of 22.5
        /// and 30, and the slopes of 1:2 and 2:1.</summary>
        public static readonly double[] Angles =
        {
            0, 22.5, 26.565051177, 30, 45, 60,
            63.434948823, 67.5, 90, 112.5,
            116.565051177, 120, 135, 150,
            153.434948823, 157.5,
        };

        /// <summary>Largest radius in grid steps: 4 m.</summary>
        public const int MaxRadiusSteps = 32;
        /// <summary>
        /// Clamped to 1..32 steps, which is 0.125 m to 4 m, so zero or negative steps still give
        /// one step.
        /// </summary>
        public static double Radius(int steps) =>
            Grid * Math.Max(1, Math.Min(MaxRadiusSteps, steps));

        /// <summary>
        /// Wraps both ways: index 15 plus 1 gives 0, and index 0 minus 1 gives 15.
        /// </summary>
        public static int NextAngle(int i, int step) =>
            ((i + step) % Angles.Length + Angles.Length) % Angles.Length;

        public static int TemplateCount => Enum.GetValues(typeof(WindowTemplate)).Length;
        public static WindowTemplate NextTemplate(WindowTemplate t, int step) =>
            (WindowTemplate)((((int)t + step) % TemplateCount + TemplateCount) % TemplateCount);

        /// <summary>
        /// Math.Round rounds halves to even, so 0.0625 snaps to 0 and 0.1875 snaps to 0.25.
        /// </summary>
        public static double SnapToGrid(double v) => Math.Round(v / Grid) * Grid;
        public static V2 SnapToGrid(V2 p) => new V2(SnapToGrid(p.X), SnapToGrid(p.Y));

        /// <summary>Corner to draw and remember: the nearest point in a set if within
        /// CornerSnap of the cursor, else the grid.</summary>
        public static V2 Snap(V2 p, IEnumerable<V2> corners)
        {
            var grid = SnapToGrid(p);
            // Distances are measured from the raw cursor, not from the grid point. A corner must
            // be strictly closer than CornerSnap, and the nearest one wins. With no corners the
            // grid point is returned.
            var best = CornerSnap; var at = grid;
            foreach (var c in corners)
            {
                double d = (c - p).Length;
                if (d < best) { best = d; at = c; }
            }
            return at;
        }

        /// <summary>
        /// A template laid flat in the pane plane within corners (minX,minY)-(maxX,maxY):
        /// arches at the top, oculus, rose and cross centred, border a grid step in.
        /// Nothing when either side is under 10 cm.
        /// </summary>
        public static List<CutPath> Template(WindowTemplate t, double minX, double minY, double maxX, double maxY)
        {
            var paths = new List<CutPath>();
            double w = maxX - minX, h = maxY - minY;
            double cx = (minX + maxX) * 0.5, cy = (minY + maxY) * 0.5;
            if (w < 0.1 || h < 0.1) return paths;
            // Half-length for the cross, so from the centre each arm passes every edge by more
            // than a metre.
            double cross = Math.Max(w, h) + 1.0;

            switch (t)
            {
                case WindowTemplate.RoundArch:
                {
                    // The centre is one half-width below the top, so the crown touches maxY and
                    // the ends land on the side edges. Example: w = 1 gives r = 0.5 and a centre
                    // 0.5 below the top.
                    double r = w * 0.5;
                    paths.Add(CutPath.Arc(new V2(cx, maxY - r), r, 0, 180));
                    break;
                }
                case WindowTemplate.PointedArch:
                {
                    // Each arc has radius w about the opposite side, and at 120 and 60 degrees the
                    // two arcs meet at (cx, maxY). Example: w = 1 puts both centres about 0.866
                    // below the top.
                    double apex = maxY - w * Math.Sqrt(3) * 0.5;
                    paths.Add(CutPath.Arc(new V2(maxX, apex), w, 120, 180));
                    paths.Add(CutPath.Arc(new V2(minX, apex), w, 0, 60));
                    break;
                }
                case WindowTemplate.Oculus:
                    // Touches the two nearer sides.
                    paths.Add(CutPath.Circle(new V2(cx, cy), Math.Min(w, h) * 0.5));
                    break;
                case WindowTemplate.Rose:
                {
                    double R = Math.Min(w, h) * 0.5;          // 16 spokes ending on the ring
                    double hub = R * 0.30;
                    double mid = R * 0.62;
                    var c = new V2(cx, cy);
                    paths.Add(CutPath.Circle(c, R));
                    paths.Add(CutPath.Circle(c, mid));
                    paths.Add(CutPath.Circle(c, hub));
                    for (int k = 0; k < 16; k++)
                    {
                        // spokes start at the hub and the mid ring in turn and reach the edge
                        var d = CutPath.Dir(360.0 * k / 16);
                        double inner = (k % 2 == 0) ? hub : mid;
                        // Spokes overshoot their rings by 2 mm so that both ends are true
                        // crossings. The stubs past the rings are dead ends that Cutter prunes.
                        paths.Add(CutPath.Segment(c + d * (inner - 0.002), c + d * (R + 0.002)));
                    }
                    break;
                }
                case WindowTemplate.Border:
                {
                    double b = Math.Min(Grid, Math.Min(w, h) / 4); // frame at most a quarter of the pane
                    // Lines run a metre past the corners so each one crosses the outline on both
                    // sides.
                    paths.Add(CutPath.Segment(new V2(minX - 1, minY + b), new V2(maxX + 1, minY + b)));
                    paths.Add(CutPath.Segment(new V2(minX - 1, maxY - b), new V2(maxX + 1, maxY - b)));
                    paths.Add(CutPath.Segment(new V2(minX + b, minY - 1), new V2(minX + b, maxY + 1)));
                    paths.Add(CutPath.Segment(new V2(maxX - b, minY - 1), new V2(maxX - b, maxY + 1)));
                    break;
                }
                case WindowTemplate.Cross:
                    paths.Add(CutPath.Line(new V2(cx, cy), 0, cross));
                    paths.Add(CutPath.Line(new V2(cx, cy), 90, cross));
                    break;
            }
            return paths;
        }
    }
}
