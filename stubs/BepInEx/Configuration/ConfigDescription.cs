// Stand-in of the BepInEx plugin loader's config API for the ChurchGlass mod: what the mod
// hands to Bind with an entry, and the range of values an entry accepts.
using System;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Only the range is used: its values clamp the entry's. The text and the tags the mod
    /// passes are not kept, as nothing here shows or reads them.
    /// </summary>
    public class ConfigDescription
    {
        internal AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The value brought into the accepted values.</summary>
        internal abstract object Clamp(object value);
    }

    /// <summary>Values from minValue to maxValue, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }
}
