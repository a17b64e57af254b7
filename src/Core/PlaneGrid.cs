/*
 * Rasterises coloured pane outlines into a flat RGB grid. Build first takes the bounding box of
 * all panes and chooses a square cell size from maxCells. It then fills each pane's cells scanline
 * by scanline (later panes overwrite earlier ones) and records which pane owns each cell. Finally,
 * it darkens each pane's own cells near its edges to draw the lead lines. Sample maps a point back
 * to its cell, and points outside the grid read as black.
 */
using System;
using System.Collections.Generic;

namespace ChurchGlass.Core
{
    /// <summary>
    /// Flaches Farbbild der Scheiben: je Zelle die Farbe der Scheibe, die sie
    /// ueberdeckt, an den Bleilinien entlang der Kanten abgedunkelt.
    /// </summary>
    public sealed class PlaneGrid
    {
        /// <summary>
        /// W × H cells stored row by row: cell (i, j) is at index j × W + i in R, G and B.
        /// </summary>
        public int W, H;
        public double MinU, MinV, Cell;
        public float[] R, G, B;
        /// <summary>
        /// A lower bound on cell size, so a small window with a large maxCells does not get a huge
        /// grid.
        /// </summary>
        public const double MinCell = 0.012;

        public void Sample(double u, double v, out float r, out float g, out float b)
        {
            // Floor rather than truncation, so points just below MinU give -1 and read as black
            // instead of landing in cell 0.
            int i = (int)Math.Floor((u - MinU) / Cell);
            int j = (int)Math.Floor((v - MinV) / Cell);
            if (i < 0 || j < 0 || i >= W || j >= H) { r = g = b = 0; return; }
            int o = j * W + i;
            r = R[o]; g = G[o]; b = B[o];
        }

        /// <summary>Eine Scheibe: Umriss und Farbe.</summary>
        public struct Pane { public List<V2> Outline; public double R, G, B; }

        /// <summary>
        /// Baut das Bild: jede Scheibe fuellt ihre Zellen, danach werden die Zellen
        /// nahe einer Kante (halbe Bleibreite leadHalf) abgedunkelt.
        /// </summary>
        public static PlaneGrid Build(IList<Pane> panes, double leadHalf, int maxCells)
        {
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            foreach (var p in panes)
                foreach (var q in p.Outline)
                {
                    if (q.X < minU) minU = q.X; if (q.X > maxU) maxU = q.X;
                    if (q.Y < minV) minV = q.Y; if (q.Y > maxV) maxV = q.Y;
                }
            var g = new PlaneGrid();
            // With no panes, the result is a single black cell with Cell = 1 and MinU/MinV left at
            // 0.
            if (panes.Count == 0) { g.W = g.H = 1; g.Cell = 1; g.R = new float[1]; g.G = new float[1]; g.B = new float[1]; return g; }
            // The longer side is split into max(8, maxCells) cells, never smaller than MinCell. A
            // 2 × 4 m window with maxCells 128 gives a cell of 0.03125 and a grid of 64 × 128.
            double cell = Math.Max(Math.Max(maxU - minU, maxV - minV) / Math.Max(8, maxCells), MinCell);
            g.Cell = cell; g.MinU = minU; g.MinV = minV;
            // Max(1, ...) keeps a grid with a zero-width extent at least one cell wide.
            g.W = Math.Max(1, (int)Math.Ceiling((maxU - minU) / cell));
            g.H = Math.Max(1, (int)Math.Ceiling((maxV - minV) / cell));
            int n = g.W * g.H;
            g.R = new float[n]; g.G = new float[n]; g.B = new float[n];
            // Holds the index of the last pane that filled each cell, or -1 for none, so the lead
            // pass only darkens a pane's own cells.
            var owner = new int[n];
            // The search radius in cells around each edge sample. With leadHalf 0.02 and cell
            // 0.03125: ceil(1.64) + 1 = 3.
            int half = (int)Math.Ceiling((leadHalf + cell) / cell) + 1;
            // A brightness factor per cell. It starts at 1, keeps the lowest value from any edge
            // and is multiplied in at the end.
            var edge = new float[n];
            for (int j = 0; j < n; j++) { owner[j] = -1; edge[j] = 1f; }
            // Inneres: jede Scheibe fuellt ihre Zellen zeilenweise
            var xs = new List<double>();
            for (int k = 0; k < panes.Count; k++)
            {
                var o = panes[k].Outline;
                double yLo = double.MaxValue, yHi = double.MinValue;
                foreach (var q in o) { if (q.Y < yLo) yLo = q.Y; if (q.Y > yHi) yHi = q.Y; }
                int j0 = Math.Max(0, (int)Math.Floor((yLo - minV) / cell));
                int j1 = Math.Min(g.H - 1, (int)Math.Floor((yHi - minV) / cell));
                for (int j = j0; j <= j1; j++)
                {
                    // Each row is sampled at the height of its cell centres.
                    double py = minV + (j + 0.5) * cell;
                    xs.Clear();
                    // m trails i, so each pass covers edge (o[m], o[i]), with the wrap from the
                    // last point to the first. The half-open test counts a vertex on the scanline
                    // once and skips horizontal edges, so b.Y - a.Y is never zero here.
                    for (int i = 0, m = o.Count - 1; i < o.Count; m = i++)
                    {
                        var a = o[m]; var b = o[i];
                        if ((a.Y > py) != (b.Y > py)) xs.Add(a.X + (py - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                    }
                    // Sorted crossings are paired 0–1, 2–3, and so on, which fills by the even-odd
                    // rule.
                    xs.Sort();
                    for (int i = 0; i + 1 < xs.Count; i += 2)
                    {
                        // Takes only cells whose centre lies inside the span. With cell 0.1, minU
                        // 0 and a span of 0.1..0.2: i0 = ceil(0.5) = 1 and i1 = floor(1.5) = 1,
                        // the cell centred at 0.15.
                        int i0 = Math.Max(0, (int)Math.Ceiling((xs[i] - minU) / cell - 0.5));
                        int i1 = Math.Min(g.W - 1, (int)Math.Floor((xs[i + 1] - minU) / cell - 0.5));
                        for (int ii = i0; ii <= i1; ii++)
                        {
                            int idx = j * g.W + ii;
                            // Where panes overlap, the one later in the list wins.
                            owner[idx] = k;
                            g.R[idx] = (float)panes[k].R; g.G[idx] = (float)panes[k].G; g.B[idx] = (float)panes[k].B;
                        }
                    }
                }
            }
            // Bleilinien: Zellen der eigenen Scheibe nahe einer Kante abdunkeln
            for (int k = 0; k < panes.Count; k++)
            {
                var o = panes[k].Outline;
                for (int a = 0, b = o.Count - 1; a < o.Count; b = a++)
                {
                    var p0 = o[b]; var p1 = o[a];
                    double len = (p1 - p0).Length;
                    // Samples every half cell so no cell along the edge is skipped. A 1 m edge
                    // with cell 0.03125 gets 64 steps.
                    int samples = Math.Max(1, (int)Math.Ceiling(len / (cell * 0.5)));
                    int lastPx = int.MinValue, lastPy = int.MinValue;
                    for (int s = 0; s <= samples; s++)
                    {
                        V2 pt = p0 + (p1 - p0) * ((double)s / samples);
                        int px = (int)Math.Floor((pt.X - minU) / cell), py = (int)Math.Floor((pt.Y - minV) / cell);
                        // Consecutive samples in the same cell would repeat the same
                        // neighbourhood, so they are skipped.
                        if (px == lastPx && py == lastPy) continue;
                        lastPx = px; lastPy = py;
                        for (int jy = Math.Max(0, py - half); jy <= Math.Min(g.H - 1, py + half); jy++)
                            for (int ix = Math.Max(0, px - half); ix <= Math.Min(g.W - 1, px + half); ix++)
                            {
                                int i = jy * g.W + ix;
                                // Only the cells this pane owns are darkened, so a neighbouring
                                // pane's glass near this edge is left alone.
                                if (owner[i] != k) continue;
                                var q = new V2(minU + (ix + 0.5) * cell, minV + (jy + 0.5) * cell);
                                double d = Poly.SegmentDistance(p0, p1, q);
                                // f ramps from 0 at distance leadHalf - cell/4 to 1 at leadHalf +
                                // cell/4, and is 0.5 exactly at leadHalf. A cell centre lying on
                                // the edge becomes black.
                                float f = (float)Math.Max(0.0, Math.Min(1.0, (d - leadHalf) / (0.5 * cell) + 0.5));
                                if (f < edge[i]) edge[i] = f;
                            }
                    }
                }
            }
            // The darkening is applied once at the end, after every edge has lowered edge[] to its
            // minimum.
            for (int j = 0; j < n; j++)
                if (edge[j] < 1f) { g.R[j] *= edge[j]; g.G[j] *= edge[j]; g.B[j] *= edge[j]; }
            return g;
        }
    }
}
