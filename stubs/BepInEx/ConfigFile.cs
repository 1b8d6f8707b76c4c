// Plain stand-in for BepInEx's ConfigFile and ConfigEntry: settings kept in memory only.
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), object> m_entries = new Dictionary<(string, string), object>();

        /// <summary>Returns the entry for section and key, creating it with the default value the first time.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (m_entries.TryGetValue((section, key), out object existing))
                return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, description);
            m_entries[(section, key)] = entry;
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public string Description { get; }
        public T DefaultValue { get; }
        public T Value { get; set; }

        internal ConfigEntry(T defaultValue, string description)
        {
            Description = description;
            DefaultValue = defaultValue;
            Value = defaultValue;
        }
    }
}
