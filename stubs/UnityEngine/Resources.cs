// Stand-in of the Unity engine for the ChurchGlass mod: Resources (every live object) and Random.
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, scene object or asset.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.s_live.OfType<T>().Where(o => !o.m_destroyed).OrderBy(o => o.GetInstanceID()).ToArray();
        }
    }

    /// <summary>Random numbers from one seeded generator.</summary>
    public static class Random
    {
        private static System.Random s_random = new System.Random(0);

        public static float value
        {
            get { return (float)s_random.NextDouble(); }
        }
    }
}
