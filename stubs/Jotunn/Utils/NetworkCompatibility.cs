// Small working replacement of the Jotunn library for the ChurchGlass mod: the attribute with
// which a mod states which peers of a game session must run it, and in which version.
using System;

namespace Jotunn.Utils
{
    /// <summary>Who has to run the mod for a peer to join.</summary>
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod
    }

    /// <summary>How far the versions of the peers have to agree.</summary>
    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    /// <summary>Recorded on the plugin class; there is no network session here to check it against.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceVersion;
        }
    }
}
