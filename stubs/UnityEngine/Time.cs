// Stand-in of the Unity engine for the ChurchGlass mod: simulated time, advanced by the frame loop.
namespace UnityEngine
{
    /// <summary>Game time and "real" time both advance by the fixed frame step; nothing waits for the clock.</summary>
    public static class Time
    {
        // Kept in double so that long runs do not lose the fixed step.
        private static double s_time;
        private static double s_realtime;

        public static float time { get { return (float)s_time; } }
        public static float realtimeSinceStartup { get { return (float)s_realtime; } }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float step)
        {
            frameCount++;
            deltaTime = step;
            unscaledDeltaTime = step;
            s_time += step;
            s_realtime += step;
        }
    }
}
