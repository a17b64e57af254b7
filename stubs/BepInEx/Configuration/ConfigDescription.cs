// Stand-in of the BepInEx plugin loader's config API for the ChurchGlass mod: where an entry
// lives (section and key), its description and the values it accepts.
using System;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of an entry; two definitions are equal when both match exactly.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        // The file format cannot hold these in a section name or key.
        private static void Check(string text, string what)
        {
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("A config " + what + " cannot be empty.");
            if (text.Trim() != text || text.IndexOfAny(new[] { '=', '\n', '\r', '[', ']', '#' }) >= 0)
                throw new ArgumentException("Config " + what + " '" + text + "' has characters the file cannot hold.");
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal)
                          && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>Text shown above an entry in the file, the values it accepts and free tags.</summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>Objects other mods read, e.g. a ConfigurationManagerAttributes.</summary>
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    /// <summary>A rule on the values an entry accepts; values outside it are clamped into it.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);

        /// <summary>The comment line written into the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Values from MinValue to MaxValue, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be above maxValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ValueText.ToText(MinValue, typeof(T)) + " to " + ValueText.ToText(MaxValue, typeof(T));
    }
}
