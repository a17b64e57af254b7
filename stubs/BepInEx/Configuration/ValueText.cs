// Stand-in of the BepInEx plugin loader's config API for the ChurchGlass mod: how setting values
// are written to and read from the .cfg file (invariant culture).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Turns the value types a config entry may hold into file text and back.</summary>
    internal static class ValueText
    {
        public static bool Supports(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long)
            || type == typeof(float) || type == typeof(double) || type.IsEnum;

        public static string ToText(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            // "R" keeps every digit, so a float read back is the same float.
            if (type == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (type == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Parses file text; throws FormatException when it is no value of the type.</summary>
        public static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            text = text.Trim();
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(long)) return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum)
            {
                try { return Enum.Parse(type, text, true); }
                catch (ArgumentException e) { throw new FormatException(e.Message, e); }
            }
            throw new FormatException("Config values of type " + type.Name + " are not supported.");
        }

        // A value takes one line, so line breaks and the backslash that marks them are escaped.
        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { b.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    default: b.Append(n); break;
                }
            }
            return b.ToString();
        }
    }
}
