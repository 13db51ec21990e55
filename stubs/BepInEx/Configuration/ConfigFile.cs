// Stand-in for BepInEx's ConfigFile: settings bound from code, kept in a .cfg file that is written on
// each change and read back when the file is opened. Values read that no Bind has claimed yet wait in
// OrphanedEntries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (File.Exists(_path))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Any T is accepted here, while BepInEx throws an ArgumentException for a type it has
            // no converter for.
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (OrphanedEntries.TryGetValue(definition, out string saved))
            {
                OrphanedEntries.Remove(definition);
                try
                {
                    entry.SetText(saved);
                }
                catch (Exception exception)
                {
                    Log.LogWarning("Config value of " + definition + " (\"" + saved + "\") can't be read, using the default: " + exception.Message);
                }
            }
            _entries.Add(definition, entry);
            // This saves on each new Bind, while BepInEx does so only while SaveOnConfigSet is on.
            Save();
            return entry;
        }

        internal void Save()
        {
            // The file gets none of the header lines that BepInEx writes from the owning plug-in's
            // name, version and GUID.
            var lines = new List<string>();
            IEnumerable<string> sections = _entries.Keys.Concat(OrphanedEntries.Keys)
                .Select(definition => definition.Section).Distinct().OrderBy(section => section, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in _entries.Values.Where(entry => entry.Definition.Section == section))
                {
                    if (entry.Description.Description.Length > 0)
                    {
                        foreach (string line in entry.Description.Description.Split('\n'))
                        {
                            lines.Add("## " + line.TrimEnd('\r'));
                        }
                    }
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + ValueText.Write(entry.DefaultValue));
                    // Enum settings get no "# Acceptable values" line listing their names, unlike
                    // in BepInEx's file.
                    if (entry.Description.AcceptableValues != null)
                    {
                        lines.Add("# " + entry.Description.AcceptableValues.Describe());
                    }
                    lines.Add(entry.Definition.Key + " = " + entry.GetText());
                    lines.Add("");
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries.Where(orphan => orphan.Key.Section == section))
                {
                    lines.Add(orphan.Key.Key + " = " + orphan.Value);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, lines);
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }
    }
}
