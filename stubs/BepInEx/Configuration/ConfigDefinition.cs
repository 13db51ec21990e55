// Stand-in for BepInEx's ConfigDefinition: a setting's section and key, compared by value.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Names go unchecked here, while BepInEx rejects null names and those holding characters
        /// such as = or [.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Section, Key);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }
}
