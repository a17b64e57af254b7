// Stand-in of the BepInEx plugin loader's API for the ChurchGlass mod: the plugin base class,
// its attributes and the folder where plugins keep their config.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Base of a plugin: a MonoBehaviour the host adds to a game object. Logger, Config and Info
    /// are made on first use from the class's BepInPlugin attribute, so they work however the
    /// component was created, and already inside Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ManualLogSource _logger;
        private ConfigFile _config;

        /// <summary>The plugin's attribute and the path of its dll.</summary>
        public PluginInfo Info
        {
            get
            {
                if (_info == null)
                {
                    BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                        ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
                    _info = new PluginInfo(meta, GetType().Assembly.Location);
                }
                return _info;
            }
        }

        /// <summary>Log named after the plugin, written to standard output.</summary>
        public ManualLogSource Logger => _logger ?? (_logger = new ManualLogSource(Info.Metadata.Name));

        /// <summary>The plugin's settings, kept in &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config => _config
            ?? (_config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg")));
    }

    public class PluginInfo
    {
        internal BepInPlugin Metadata { get; }

        /// <summary>Full path of the plugin's dll.</summary>
        public string Location { get; }

        internal PluginInfo(BepInPlugin metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }
    }

    public static class Paths
    {
        private static string _configPath;

        /// <summary>
        /// Folder of the plugins' .cfg files, which a test may set before a plugin is created.
        /// Unset, it is BepInEx/config under the working directory at the time of asking.
        /// </summary>
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => _configPath = value;
        }
    }

    /// <summary>
    /// Marks a plugin class. The id names its config file and the name its log; the version is
    /// not used here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        internal string GUID { get; }
        internal string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    /// <summary>Names a plugin this one needs; the host loads only the one plugin, so nothing checks it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
        }
    }
}
