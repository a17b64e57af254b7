namespace ChurchGlass.Core
{
    /// <summary>
    /// Roll and tilt steps for placing a pane, as indices that wrap around.
    /// </summary>
    public static class Orient
    {
        /// <summary>Roll steps: four quarter turns.</summary>
        public static int NextRoll(int roll, int step) => ((roll + step) % 4 + 4) % 4;

        /// <summary>Tilt steps in degrees; 26.565 is a slope of one in two.</summary>
        public static readonly float[] Tilts = { 0f, 26.565f, 45f, 90f };
        public static int NextTilt(int tilt, int step) =>
            ((tilt + step) % Tilts.Length + Tilts.Length) % Tilts.Length;

        /// <summary>
        /// Any roll index maps to 0, 90, 180 or 270; -1 gives 270.
        /// </summary>
        public static float RollDegrees(int roll) => 90f * NextRoll(roll, 0);
        /// <summary>
        /// Out-of-range tilt indices wrap, so -1 gives 90.
        /// </summary>
        public static float TiltDegrees(int tilt) => Tilts[NextTilt(tilt, 0)];
    }
}
