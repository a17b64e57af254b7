/*
 * An immutable 2D vector of doubles with addition, subtraction, scaling, length, normalisation, a
 * left perpendicular, and dot and cross products. All the outline and grid geometry here is built
 * on it.
 */
using System;

namespace ChurchGlass.Core
{
    /// <summary>
    /// Reine Geometrieoperationen - bewusst ohne Spiel-Typen, vollstaendig
    /// unit-testbar.
    /// </summary>
    public readonly struct V2
    {
        public readonly double X, Y;
        public V2(double x, double y) { X = x; Y = y; }
        public static V2 operator +(V2 a, V2 b) => new V2(a.X + b.X, a.Y + b.Y);
        public static V2 operator -(V2 a, V2 b) => new V2(a.X - b.X, a.Y - b.Y);
        public static V2 operator *(V2 a, double k) => new V2(a.X * k, a.Y * k);
        public double Length => Math.Sqrt(X * X + Y * Y);
        /// <summary>
        /// Vectors shorter than 1e-12 become (0, 0) instead of being divided by almost zero.
        /// Outline.Corners then sees a turn of 0.
        /// </summary>
        public V2 Normalized { get { var l = Length; return l < 1e-12 ? new V2(0, 0) : new V2(X / l, Y / l); } }
        public V2 Left => new V2(-Y, X);    // 90 Grad gegen den Uhrzeigersinn
        public static double Dot(V2 a, V2 b) => a.X * b.X + a.Y * b.Y;
        /// <summary>
        /// The z part of the 3D cross product. It is positive when b lies counter-clockwise of a:
        /// Cross((1,0), (0,1)) = 1.
        /// </summary>
        public static double Cross(V2 a, V2 b) => a.X * b.Y - a.Y * b.X;
        public override string ToString() => $"({X:0.###}, {Y:0.###})";
    }
}
