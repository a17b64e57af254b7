/*
 * Geometry helpers for pane outlines, which are lists of V2 points. They build centred rectangles,
 * convert an outline to and from a compact binary form, and derive a text key from it. They also
 * compute bounds, reach and sharp corners, and produce snap points. Encode, AsStored and Key all
 * work at float32 precision, so an outline, its AsStored copy and its Decode(Encode(...)) round
 * trip give the same key. SnapPoints asks Formats.Of first and uses RectSnapPoints for a known
 * format; for any other shape it numbers the corners that Corners finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ChurchGlass.Core
{
    /// <summary>
    /// Geometrie einer Bleiglas-Scheibe: Umriss, Flaeche, Speicherform,
    /// Schluessel und Haltepunkte.
    /// </summary>
    public static class Outline
    {
        /// <summary>
        /// Centred on the origin, with points ordered bottom-left, bottom-right, top-right,
        /// top-left.
        /// </summary>
        public static List<V2> Rect(double w, double h)
        {
            var a = w / 2; var b = h / 2;
            return new List<V2> { new V2(-a, -b), new V2(a, -b), new V2(a, b), new V2(-a, b) };
        }

        // ------------------------------------------------------------------
        // Umrisse speichern
        // ------------------------------------------------------------------
        //
        //   byte    Version (1)
        //   ushort  Anzahl Punkte
        //   je 8 B  x, y als float32

        const byte Version = 1;

        /// <summary>
        /// Glasflaeche einer Einheit (0,5 m x 0,5 m). 3 m x 3 m = 36 Einheiten.
        /// </summary>
        public const double UnitArea = 0.25;

        /// <summary>Glasverbrauch in Einheiten.</summary>
        public static int Units(double area) => Math.Max(1, (int)Math.Round(area / UnitArea));

        /// <summary>
        /// The byte layout is 1 + 2 + 8 × n. A four-point outline, for example, encodes to 35
        /// bytes. BinaryWriter writes in little-endian order.
        /// </summary>
        public static byte[] Encode(IList<V2> o)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Version);
                w.Write((ushort)o.Count);
                foreach (var p in o) { w.Write((float)p.X); w.Write((float)p.Y); }
                // Flushing pushes everything the writer holds into the MemoryStream before ToArray
                // copies the stream.
                w.Flush();
                return ms.ToArray();
            }
        }

        public static List<V2> Decode(byte[] data)
        {
            // Three bytes is the minimum: the version byte plus the ushort point count.
            if (data == null || data.Length < 3) return null;
            try
            {
                using (var ms = new MemoryStream(data))
                using (var r = new BinaryReader(ms))
                {
                    if (r.ReadByte() != Version) return null;
                    var n = r.ReadUInt16();
                    // Outlines with fewer than 3 points are rejected, and the data must hold all n
                    // points. Four points need at least 35 bytes; any bytes past that are ignored.
                    if (n < 3 || data.Length < 3 + n * 8) return null;
                    var pts = new List<V2>(n);
                    for (int k = 0; k < n; k++) pts.Add(new V2(r.ReadSingle(), r.ReadSingle()));
                    return pts;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Die Form wie sie gespeichert wird: auf float32 gerundet.
        /// </summary>
        public static List<V2> AsStored(IList<V2> o)
            => o.Select(p => new V2((float)p.X, (float)p.Y)).ToList();

        /// <summary>
        /// Schluessel eines Umrisses: Punktzahl und zwei 64-Bit-Mischwerte ueber
        /// die genauen float32-Bits der Eckpunkte, als 32 Hex-Zeichen.
        /// </summary>
        public static string Key(IList<V2> o)
        {
            // Two independent 64-bit accumulators are kept, and both go into the 32 hex characters
            // of the key.
            ulong a = 0x9e3779b97f4a7c15UL, b = 0xc2b2ae3d27d4eb4fUL;
            foreach (var p in o)
            {
                // Rounding to float32 and widening back means only float32 precision counts, so a
                // difference smaller than that does not change the key.
                ulong x = Mix((ulong)BitConverter.DoubleToInt64Bits((float)p.X));
                // The Y bits are XORed with a fixed pattern first, so X and Y values that are
                // equal still feed different words into the accumulators.
                ulong y = Mix((ulong)(BitConverter.DoubleToInt64Bits((float)p.Y) ^ unchecked((long)0x5555555555555555UL)));
                // Each point updates both accumulators from their previous state, so reordering
                // the points or starting at a different vertex changes the key.
                a = Mix(a ^ x) + y;
                // Multiplication binds tighter than ^, so this is Mix(b + y) ^ (x * constant).
                b = Mix(b + y) ^ x * 0x94d049bb133111ebUL;
            }
            // The result is the point count, a colon and 32 lowercase hex characters, for example
            // "4:" followed by a then b as 16 hex characters each.
            return o.Count + ":" + a.ToString("x16") + b.ToString("x16");
        }

        /// <summary>
        /// The add, xor-shift and multiply steps spread every input bit across the output. The
        /// ulong multiplications wrap modulo 2^64.
        /// </summary>
        static ulong Mix(ulong z)
        {
            z += 0x9e3779b97f4a7c15UL;
            z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
            z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// An empty list leaves min at double.MaxValue and max at double.MinValue.
        /// </summary>
        public static void Bounds(IList<V2> o, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = double.MaxValue; maxX = maxY = double.MinValue;
            foreach (var p in o)
            {
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
            }
        }

        /// <summary>Groesster Eckpunktabstand vom Mittelpunkt.</summary>
        public static double Reach(IList<V2> o)
            => o.Count == 0 ? 0 : o.Max(p => p.Length);

        /// <summary>
        /// Keeps each vertex where the outline turns by more than 10°. A rectangle keeps all four
        /// vertices. A circle from PictureSpec with 80 points turns only 4.5° per vertex and keeps
        /// none.
        /// </summary>
        public static List<V2> Corners(IList<V2> o)
        {
            var r = new List<V2>();
            int k = o.Count;
            for (int i = 0; i < k; i++)
            {
                var prev = o[(i - 1 + k) % k];
                var cur = o[i];
                var next = o[(i + 1) % k];
                // A repeated consecutive point gives a zero direction, which yields an angle of 0.
                // Neither copy then counts as a corner.
                var d1 = (cur - prev).Normalized;
                var d2 = (next - cur).Normalized;
                // Atan2(cross, dot) gives the signed turn in -π..π. The absolute value counts left
                // and right turns alike.
                var ang = Math.Abs(Math.Atan2(V2.Cross(d1, d2), V2.Dot(d1, d2)));
                if (ang > 0.17453292519943295) r.Add(cur); // > 10 Grad
            }
            return r;
        }

        /// <summary>Haltepunkte eines Rechtecks als reine Punkte.</summary>
        public static List<V2> RectSnaps(double w, double h)
            => RectSnapPoints(w, h).Select(s => s.P).ToList();

        /// <summary>
        /// The four corners are always included. Midpoints of the bottom and top edges are added
        /// when the width is at least 0.99, and midpoints of the left and right edges when the
        /// height is at least 0.99. So 0.5 × 0.5 gives 4 points, 1 × 0.5 gives 6 and 2 × 2 gives 8.
        /// </summary>
        public static List<SnapPoint> RectSnapPoints(double w, double h)
        {
            var a = w / 2; var b = h / 2;
            var r = new List<SnapPoint>
            {
                new SnapPoint(-a, -b, "$sg_snap_bl"), new SnapPoint(a, -b, "$sg_snap_br"),
                new SnapPoint(-a, b, "$sg_snap_tl"), new SnapPoint(a, b, "$sg_snap_tr")
            };
            if (w >= 0.99) { r.Add(new SnapPoint(0, -b, "$sg_snap_b")); r.Add(new SnapPoint(0, b, "$sg_snap_t")); }
            if (h >= 0.99) { r.Add(new SnapPoint(-a, 0, "$sg_snap_l"));  r.Add(new SnapPoint(a, 0, "$sg_snap_r")); }
            return r;
        }

        /// <summary>Die Haltepunkte einer beliebigen Glasform: ein bekanntes Rechteckformat
        /// nimmt die Haltepunkte des Rechtecks, jede andere Form ihre Ecken, nummeriert ab
        /// der untersten (bei Gleichstand der linken) Ecke.
        /// </summary>
        public static List<SnapPoint> SnapPoints(IList<V2> shape)
        {
            int format = Formats.Of(shape);
            // Uses the exact table dimensions rather than the measured ones.
            if (format >= 0) return RectSnapPoints(Formats.Get(format).W, Formats.Get(format).H);
            var ecken = Corners(shape);
            var snapPoints = new List<SnapPoint>();
            // A shape with no sharp corner, such as a circle, gets no snap points.
            if (ecken.Count == 0) return snapPoints;
            // Picks the lowest corner; Y values within 1e-6 count as equal, and the smaller X then
            // wins.
            int lowest = 0;
            for (int k = 1; k < ecken.Count; k++)
                if (ecken[k].Y < ecken[lowest].Y - 1e-6 ||
                    (Math.Abs(ecken[k].Y - ecken[lowest].Y) <= 1e-6 && ecken[k].X < ecken[lowest].X)) lowest = k;
            // Numbering runs from 1, starting at the lowest corner and following outline order
            // from there.
            for (int i = 0; i < ecken.Count; i++)
            {
                var point = ecken[(lowest + i) % ecken.Count];
                snapPoints.Add(new SnapPoint(point.X, point.Y, "$sg_snap_corner " + (i + 1)));
            }
            return snapPoints;
        }
    }
}
