// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T>: one bound setting, its value kept within
// its acceptable range and saved to the file when it changes.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        internal ConfigDefinition Definition { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }
        internal ConfigDescription Description { get; }

        internal abstract string GetText();

        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value))
                {
                    return;
                }
                _value = clamped;
                // This always saves and raises no SettingChanged event, while BepInEx raises it
                // and saves only while SaveOnConfigSet is on.
                ConfigFile.Save();
            }
        }

        internal override string GetText()
        {
            return ValueText.Write(_value);
        }

        internal override void SetText(string text)
        {
            // Unreadable text throws here, while BepInEx logs a warning itself and keeps the old
            // value.
            _value = Clamp((T)ValueText.Read(text, typeof(T)));
        }

        private T Clamp(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }
}
