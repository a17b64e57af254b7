// Stand-in of the BepInEx plugin loader's config API for the ChurchGlass mod: one setting of a
// config file, its value and the event raised when the value changes.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    /// <summary>A setting of a ConfigFile, for callers that do not know its value type.</summary>
    public abstract class ConfigEntryBase
    {
        internal string Section { get; }
        internal string Key { get; }
        public Type SettingType { get; }

        /// <summary>The value as an object; setting it behaves like setting Value.</summary>
        public abstract object BoxedValue { get; set; }

        internal ConfigEntryBase(string section, string key, Type settingType)
        {
            Section = section;
            Key = key;
            SettingType = settingType;
        }

        /// <summary>The value as the file holds it (invariant culture; enums by name).</summary>
        internal string FileText => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }

    /// <summary>A setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly AcceptableValueBase _accepted;
        private T _value;

        /// <summary>Raised after Value changed to a different value (not when the file is read).</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, AcceptableValueBase accepted)
            : base(section, key, typeof(T))
        {
            _file = file;
            _accepted = accepted;
            _value = Clamp(defaultValue);
        }

        /// <summary>
        /// The current value. A new value is clamped into the accepted ones; if it differs from
        /// the old one, the file is written and SettingChanged raised.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                T v = Clamp(value);
                if (Equals(v, _value)) return;
                _value = v;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>
        /// Takes the value from the file's text, with no event and no save. Throws
        /// FormatException, OverflowException or ArgumentException when the text is no value of T.
        /// </summary>
        internal void Load(string text)
        {
            object v = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _value = Clamp((T)v);
        }

        private T Clamp(T value) => _accepted != null ? (T)_accepted.Clamp(value) : value;
    }
}
