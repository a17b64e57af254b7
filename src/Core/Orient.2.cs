namespace ChurchGlass.Core {
    // Display orientation of a pane: a roll in quarter turns and a tilt
    // chosen from a fixed list of angles.
    public static class Orient {
        public static readonly float[] Tilts = { 0f, 26.565f, 45f, 90f };

        /// <summary>
        /// Double modulo keeps the result in 0..3 for negative steps too, e.g. roll 0 step -1 gives
        /// (-1 % 4 + 4) % 4 = 3.
        /// </summary>
        public static int NextRoll(int roll, int step) { return ((roll + step) % 4 + 4) % 4; }
        public static int NextTilt(int tilt, int step) { return ((tilt + step) % Tilts.Length + Tilts.Length) % Tilts.Length; }
        /// <summary>
        /// Normalising first lets any integer roll map to 0, 90, 180 or 270 degrees.
        /// </summary>
        public static float RollDegrees(int roll) { return 90f * NextRoll(roll, 0); }
        public static float TiltDegrees(int tilt) { return Tilts[NextTilt(tilt, 0)]; }
    }
}
