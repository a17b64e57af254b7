// Small working replacement of the Jotunn library for the ChurchGlass mod: the event raised when
// a server has handed its admin-only settings to this client.
using System;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        /// <summary>True for the settings received on joining, false for later changes.</summary>
        public bool InitialSynchronization { get; set; }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
    }
}
