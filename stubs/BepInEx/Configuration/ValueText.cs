// Stand-in for BepInEx's value conversion (TomlTypeConverter) for the types the plug-in binds:
// bool, numbers (invariant culture), string, enums, and Color as hex RRGGBBAA.
using System;
using System.Globalization;
using UnityEngine;

namespace BepInEx.Configuration
{
    internal static class ValueText
    {
        internal static string Write(object value)
        {
            switch (value)
            {
                case bool flag:
                    return flag ? "true" : "false";
                case Color color:
                    return Hex(color.r) + Hex(color.g) + Hex(color.b) + Hex(color.a);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value == null ? "" : value.ToString();
            }
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                // Text is taken as is, while BepInEx unescapes sequences such as \n here.
                return text;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(Color))
            {
                string hex = text.TrimStart('#');
                // Only six or eight hex digits pass here, while Unity's HTML colour parser, which
                // BepInEx uses, also takes three or four digits and colour names.
                if (hex.Length != 6 && hex.Length != 8)
                {
                    throw new FormatException("not a RRGGBBAA colour");
                }
                return new Color(Channel(hex, 0), Channel(hex, 1), Channel(hex, 2), hex.Length == 8 ? Channel(hex, 3) : 1f);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Hex(float channel)
        {
            return ((int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f)).ToString("X2");
        }

        private static float Channel(string hex, int index)
        {
            return int.Parse(hex.Substring(index * 2, 2), NumberStyles.HexNumber) / 255f;
        }
    }
}
