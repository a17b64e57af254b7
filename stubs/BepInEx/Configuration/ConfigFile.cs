// Stand-in of the BepInEx plugin loader's config API for the ChurchGlass mod: a plugin's
// settings, kept in a text file of "[Section]" and "Key = Value" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The settings of one plugin and the file they are kept in. The file is read when the
    /// ConfigFile is made; Bind takes an entry's value from it, and each new entry and each
    /// changed value writes the whole file again. Values in the file that no entry is bound to
    /// are written back as they were.
    /// </summary>
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Config");

        // Bound entries in bind order, which is the order they are written in within a section.
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no entry is bound to (yet), by section and key.
        private readonly Dictionary<(string Section, string Key), string> _unbound =
            new Dictionary<(string Section, string Key), string>();

        public string ConfigFilePath { get; }

        internal ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
        }

        /// <summary>The entry bound under this section and key; KeyNotFoundException if there is none.</summary>
        public ConfigEntryBase this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Section == section && e.Key == key)
            ?? throw new KeyNotFoundException("No setting " + key + " in section " + section + ".");

        /// <summary>An entry without a range; the description is not kept.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, (ConfigDescription)null);

        /// <summary>
        /// A new entry holding the value saved in the file, or the default when the file has none
        /// or one that is no value of type T. Values outside the description's range are clamped.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription?.AcceptableValues);
            if (_unbound.TryGetValue((section, key), out string saved))
            {
                _unbound.Remove((section, key));
                try { entry.Load(saved); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                {
                    Log.LogWarning("'" + saved + "' is no valid value for " + key + " in [" + section + "]; the default is used.");
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every entry and every unbound value to the file, sections in name order.</summary>
        internal void Save()
        {
            var lines = new List<string>();
            var sections = _entries.Select(e => e.Section).Concat(_unbound.Keys.Select(k => k.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add("[" + section + "]");
                foreach (ConfigEntryBase e in _entries.Where(e => e.Section == section))
                    lines.Add(e.Key + " = " + e.FileText);
                foreach (KeyValuePair<(string Section, string Key), string> u in _unbound.Where(u => u.Key.Section == section))
                    lines.Add(u.Key.Key + " = " + u.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        /// <summary>Reads "[Section]" and "Key = Value" lines; other lines and "#" lines are skipped.</summary>
        private void Read()
        {
            string section = null;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0 && section != null && !line.StartsWith('#'))
                    _unbound[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }
}
