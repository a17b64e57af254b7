using System;
using System.Collections.Generic;

namespace ChurchGlass.Core {
    // The colour content of a set of panes, painted into a fixed grid of
    // cells over their common bounding box.
    public sealed class PlaneGrid {
        public int W;
        public int H;
        public double MinU;
        public double MinV;
        public double Cell;
        public float[] R;
        public float[] G;
        public float[] B;

        // Colour at a plane coordinate, zero outside the bounds.
        public void Sample(double u, double v, out float r, out float g, out float b) {
            int cx = (int)Math.Floor((u - MinU) / Cell);
            int cy = (int)Math.Floor((v - MinV) / Cell);
            if (cx < 0 || cy < 0 || cx >= W || cy >= H) {
                r = g = b = 0;
                return;
            }
            int i = cy * W + cx;
            r = R[i];
            g = G[i];
            b = B[i];
        }

        public struct Pane {
            public List<V2> Outline;
            public double R, G, B;
        }

        // Coverage per cell comes from the distance of the cell centre to the
        // nearest edge of its pane: it is zero inside the lead's half width
        // and fades in over half a cell beyond it.
        public static PlaneGrid Build(IList<Pane> panes, double leadHalf, int maxCells) {
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            foreach (Pane p in panes) foreach (V2 v in p.Outline) {
                minU = Math.Min(minU, v.X); maxU = Math.Max(maxU, v.X);
                minV = Math.Min(minV, v.Y); maxV = Math.Max(maxV, v.Y);
            }
            var g = new PlaneGrid();
            // Checked after the bounds loop, which leaves the extremes unset for an empty list, so
            // a 1x1 black grid is returned.
            if (panes.Count == 0) {
                g.W = g.H = 1; g.Cell = 1;
                g.R = new float[1]; g.G = new float[1]; g.B = new float[1];
                return g;
            }
            double longest = Math.Max(maxU - minU, maxV - minV);
            // Cell size is floored at 0.005, so a large extent can give more cells than maxCells
            // on the short side only when it is tiny, e.g. longest 4 with maxCells 200 gives 0.02.
            g.Cell = Math.Max(longest / Math.Max(8, maxCells), 0.005);
            g.MinU = minU;
            g.MinV = minV;
            // Ceiling ensures the far edge is covered; at least one cell even for a degenerate
            // extent.
            g.W = Math.Max(1, (int)Math.Ceiling((maxU - minU) / g.Cell));
            g.H = Math.Max(1, (int)Math.Ceiling((maxV - minV) / g.Cell));
            g.R = new float[g.W * g.H];
            g.G = new float[g.W * g.H];
            g.B = new float[g.W * g.H];
            foreach (Pane p in panes) {
                double pMinU = double.MaxValue, pMinV = double.MaxValue, pMaxU = double.MinValue, pMaxV = double.MinValue;
                foreach (V2 v in p.Outline) {
                    pMinU = Math.Min(pMinU, v.X); pMaxU = Math.Max(pMaxU, v.X);
                    pMinV = Math.Min(pMinV, v.Y); pMaxV = Math.Max(pMaxV, v.Y);
                }
                int i0 = Math.Max(0, (int)Math.Floor((pMinU - minU) / g.Cell));
                int i1 = Math.Min(g.W - 1, (int)Math.Floor((pMaxU - minU) / g.Cell));
                int j0 = Math.Max(0, (int)Math.Floor((pMinV - minV) / g.Cell));
                int j1 = Math.Min(g.H - 1, (int)Math.Floor((pMaxV - minV) / g.Cell));
                for (int j = j0; j <= j1; j++) {
                    for (int i = i0; i <= i1; i++) {
                        V2 c = new V2(minU + (i + 0.5) * g.Cell, minV + (j + 0.5) * g.Cell);
                        if (!Poly.Contains(p.Outline, c)) continue;
                        double d = Poly.EdgeDistance(p.Outline, c);
                        // A centre exactly at leadHalf from an edge gets half coverage, rising to
                        // full half a cell further in.
                        double cov = Math.Max(0, Math.Min(1, (d - leadHalf) / (0.5 * g.Cell) + 0.5));
                        int k = j * g.W + i;
                        g.R[k] = (float)(p.R * cov);
                        g.G[k] = (float)(p.G * cov);
                        g.B[k] = (float)(p.B * cov);
                    }
                }
            }
            return g;
        }
    }
}
