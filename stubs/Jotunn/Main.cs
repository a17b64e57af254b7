// Small working replacement of the Jotunn library for the ChurchGlass mod: the library's plugin
// id (which mods name as their dependency) and its log.
using BepInEx.Logging;

namespace Jotunn
{
    public static class Main
    {
        /// <summary>The library's plugin id.</summary>
        public const string ModGuid = "com.jotunn.jotunn";

        /// <summary>Where the library reports what it could not do.</summary>
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
    }
}
