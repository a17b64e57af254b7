// Small working replacement of the Jotunn library for the ChurchGlass mod: the id the mod names
// as its dependency, and the library's log.
using BepInEx.Logging;

namespace Jotunn
{
    public static class Main
    {
        /// <summary>The library's plugin id.</summary>
        public const string ModGuid = "jotunn";

        /// <summary>Where the library reports what it could not do.</summary>
        internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
    }
}
