/*
 * Holds a snap position P with a $-prefixed text token; Outline builds lists of these.
 */
namespace ChurchGlass.Core
{
    /// <summary>Zulaessiges Andocken einer Scheibe.</summary>
    public readonly struct SnapPoint
    {
        public readonly V2 P;
        public readonly string Token; // $-Schluessel
        public SnapPoint(double x, double y, string token) { P = new V2(x, y); Token = token; }
    }
}
