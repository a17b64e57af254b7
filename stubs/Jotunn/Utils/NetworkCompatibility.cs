// Small working replacement of the Jotunn library for the ChurchGlass mod: the attribute with
// which the mod states that every peer of a game session must run it, in the same version.
using System;

namespace Jotunn.Utils
{
    /// <summary>Who has to run the mod for a peer to join.</summary>
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    /// <summary>How far the versions of the peers have to agree.</summary>
    public enum VersionStrictness
    {
        Minor
    }

    /// <summary>Marks the plugin class; the host plays no network session, so nothing checks it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersion)
        {
        }
    }
}
