// Stand-in of the BepInEx plugin loader's config API for the ChurchGlass mod: one setting of a
// config file, its value and the event raised when the value changes.
using System;

namespace BepInEx.Configuration
{
    /// <summary>A setting of a ConfigFile, without its value type.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>The value as an object; setting it behaves like setting Value.</summary>
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
                                  object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        /// <summary>The value brought into the acceptable range, if the description has one.</summary>
        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        /// <summary>The file's lines for this entry: description, type, default, range, key = value.</summary>
        internal string[] FileLines()
        {
            var lines = new System.Collections.Generic.List<string>();
            if (Description.Description.Length > 0)
                foreach (string line in Description.Description.Replace("\r", "").Split('\n')) lines.Add("## " + line);
            lines.Add("# Setting type: " + SettingType.Name);
            lines.Add("# Default value: " + ValueText.ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) lines.Add(Description.AcceptableValues.ToDescriptionString());
            lines.Add(Definition.Key + " = " + ValueText.ToText(BoxedValue, SettingType));
            return lines.ToArray();
        }
    }

    /// <summary>A setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Raised after Value changed to a different value (not while the file is read).</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        /// <summary>
        /// The current value. Setting it clamps it into the acceptable values; a change saves the
        /// file (when SaveOnConfigSet) and raises this entry's and the file's SettingChanged.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(v, _value)) return;
                _value = v;
                ConfigFile.OnEntryChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.RaiseSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>Takes the value read from the file, with no event and no save.</summary>
        internal void Load(string text)
        {
            _value = (T)ClampValue(ValueText.FromText(text, typeof(T)));
        }
    }

    /// <summary>Names the entry whose value changed.</summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }
}
