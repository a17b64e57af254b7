// Small working replacement of the Jotunn library for the ChurchGlass mod: the event for
// settings a server hands to this client.
using System;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    public class SynchronizationManager
    {
        /// <summary>The mod subscribes to it; the host plays no server, so nothing raises it.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
    }
}
