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

        /// <summary>
        /// For the host: there is no server here, so nothing else raises the event; call it after
        /// changing admin-only settings as a server would.
        /// </summary>
        public static void RaiseConfigurationSynchronized(bool initial)
        {
            OnConfigurationSynchronized?.Invoke(Instance,
                new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
        }
    }
}
