// Stand-in for BepInEx's ConfigDescription: a setting's description and acceptable values.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }
}
