// Stand-in of the BepInEx plugin loader's API for the ChurchGlass mod: the plugin base class,
// its attributes and the host's hooks for where plugins keep their config and dll.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Base of a plugin: a MonoBehaviour the loader adds to a game object. Logger, Config and Info
    /// are made on first use from the class's BepInPlugin attribute, so they work whichever way
    /// the engine creates the component, and already inside Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ManualLogSource _logger;
        private ConfigFile _config;

        /// <summary>Metadata and dll path of this plugin.</summary>
        public PluginInfo Info
        {
            get
            {
                if (_info == null)
                {
                    BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                        ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
                    _info = new PluginInfo
                    {
                        Metadata = meta,
                        Location = GetType().Assembly.Location
                    };
                }
                return _info;
            }
        }

        /// <summary>Log named after the plugin, written to standard output.</summary>
        public ManualLogSource Logger => _logger ?? (_logger = new ManualLogSource(Info.Metadata.Name));

        /// <summary>The plugin's settings, kept in &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config => _config
            ?? (_config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata));
    }

    /// <summary>What the loader knows about a loaded plugin.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }

        /// <summary>Full path of the plugin's dll.</summary>
        public string Location { get; set; }
    }

    /// <summary>Folders the loader decides; the host may change them before it creates a plugin.</summary>
    public static class Paths
    {
        private static string _configPath;

        /// <summary>
        /// Folder of the plugins' .cfg files. Unset, it is BepInEx/config under the working
        /// directory at the time of asking, as the loader keeps it.
        /// </summary>
        public static string ConfigPath
        {
            get => _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => _configPath = value;
        }
    }

    /// <summary>Marks a plugin class with its unique id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    /// <summary>Names a plugin that has to be loaded before this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }
}
