// Stand-in of the BepInEx plugin loader's config API for the ChurchGlass mod: a plugin's
// settings kept in an ini-like .cfg file ("[Section]", "## description", "Key = Value").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The settings of one plugin and the file they are kept in. The file is read when the
    /// ConfigFile is made; Bind takes a saved value from it and adds the missing ones. Values in
    /// the file that no entry is bound to are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Bind order, which is the order entries are written in within their section.
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        // Values read from the file that no entry is bound to (yet).
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), every change of a value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any entry of this file changed its value.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        /// <summary>The entry with this section and key; KeyNotFoundException if none is bound.</summary>
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// The entry for this definition: the one already bound, or a new one holding the value
        /// saved in the file (or the default when the file has none or an unreadable one).
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ValueText.Supports(typeof(T)))
                throw new ArgumentException("Config values of type " + typeof(T).Name + " are not supported.");
            if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
                throw new ArgumentException("The acceptable values of " + configDefinition + " are not of type " + typeof(T).Name + ".");

            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase bound))
            {
                if (bound is ConfigEntry<T> same) return same;
                throw new InvalidOperationException(configDefinition + " is already bound with type " + bound.SettingType.Name + ".");
            }

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            if (_orphans.TryGetValue(configDefinition, out string saved))
            {
                _orphans.Remove(configDefinition);
                try { entry.Load(saved); }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    Log.LogWarning("Config " + configDefinition + ": '" + saved + "' is no valid value, the default is used.");
                }
            }
            _entries[configDefinition] = entry;
            _order.Add(entry);
            // Writes the default of a new entry into the file.
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes every entry and every unbound saved value to the file.</summary>
        public void Save()
        {
            var lines = new List<string>();
            if (_owner != null)
            {
                lines.Add("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                lines.Add("## Plugin GUID: " + _owner.GUID);
                lines.Add("");
            }
            var sections = _order.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in _order.Where(e => e.Definition.Section == section))
                {
                    lines.AddRange(e.FileLines());
                    lines.Add("");
                }
                foreach (var o in _orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                {
                    lines.Add(o.Key.Key + " = " + o.Value);
                    lines.Add("");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(ConfigFilePath, lines);
        }

        /// <summary>Reads "[Section]" and "Key = Value" lines; "#" lines are comments.</summary>
        private void Read()
        {
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0 || section == null) continue;
                string key = line.Substring(0, eq).Trim();
                try { _orphans[new ConfigDefinition(section, key)] = line.Substring(eq + 1).Trim(); }
                catch (ArgumentException) { Log.LogWarning("Config file " + ConfigFilePath + ": line '" + line + "' ignored."); }
            }
        }

        internal void OnEntryChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }

        internal void RaiseSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }
}
