/*
 * Describes glass pane sizes in metres and keeps a fixed table of eight selectable rectangle
 * formats. The table is addressed by index, and Get and Next wrap any integer into it. Of goes the
 * other way: given a four-point outline, it returns the index of the format whose centred,
 * axis-aligned rectangle it matches, or -1 if none does. Outline.SnapPoints relies on Of to decide
 * whether a shape gets rectangle snap points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChurchGlass.Core
{
    /// <summary>Ein Scheibenformat: Breite x Hoehe in Metern.</summary>
    public sealed class PaneFormat
    {
        public readonly double W;
        public readonly double H;
        public PaneFormat(double w, double h) { W = w; H = h; }
        public double Area => W * H;
        /// <summary>
        /// The glass cost in units is the area divided by 0.25 m² and rounded, with a minimum of 1.
        /// For example, 2 × 1 m gives 8 units, and 0.25 × 0.25 m (0.0625 m²) rounds to 0 but is
        /// raised to 1.
        /// </summary>
        public int Units => Outline.Units(Area);
        // Ab 1 m in Metern, darunter in Zentimetern.
        public string Label => Size(W) + " × " + Size(H);

        /// <summary>
        /// For example, 2.5 becomes "2.5 m", 1.0 becomes "1 m" and 0.5 becomes "50 cm".
        /// </summary>
        static string Size(double m)
            => m >= 1.0 ? m.ToString("0.#", CultureInfo.InvariantCulture) + " m"
                        : (m * 100.0).ToString("0") + " cm";
    }

    public static class Formats
    {
        /// <summary>Die waehlbaren Rechteckformate.</summary>
        public static readonly PaneFormat[] All =
        {
            new PaneFormat(1.0, 1.0), new PaneFormat(2.0, 2.0),
            new PaneFormat(1.0, 2.0), new PaneFormat(2.0, 1.0),   // hoch / quer
            new PaneFormat(0.5, 0.5), new PaneFormat(0.5, 1.0),
            new PaneFormat(1.0, 0.5), new PaneFormat(0.25, 0.25)
        };

        /// <summary>
        /// C# % keeps the sign of the dividend, so the length is added back before the second %.
        /// For example, with 8 formats, -1 maps to 7 (the last entry).
        /// </summary>
        public static PaneFormat Get(int i) => All[((i % All.Length) + All.Length) % All.Length];

        /// <summary>
        /// Steps cyclically. With 8 formats, 7 stepped by +1 gives 0, and 0 stepped by -1 gives 7.
        /// </summary>
        public static int Next(int i, int step) => ((i + step) % All.Length + All.Length) % All.Length;

        // ------------------------------------------------------------------
        // Das Format dieser Form: ein zentriertes, achsparalleles Rechteck
        // mit den Massen eines Formats, sonst -1.

        public static int Of(IList<V2> o)
        {
            // Only quadrilaterals can be a format.
            if (o == null || o.Count != 4) return -1;
            double a, b, c, d;
            Outline.Bounds(o, out a, out b, out c, out d);
            // A quad whose area falls short of its bounding box by more than 1e-4 m² is not that
            // box, so rotated or skewed quads are rejected here.
            if (Math.Abs(Poly.SignedArea(o)) < (c - a) * (d - b) - 1e-4) return -1;
            // The quad must be centred, meaning min and max cancel out to within 2 mm, as in
            // -0.5..0.5.
            if (Math.Abs(a + c) > 0.002 || Math.Abs(b + d) > 0.002) return -1;
            // The first table entry whose width and height both match to within 1 mm wins.
            for (int i = 0; i < All.Length; i++)
                if (Math.Abs(All[i].W - (c - a)) < 0.001 && Math.Abs(All[i].H - (d - b)) < 0.001) return i;
            return -1;
        }
    }
}
