// Stand-in for BepInEx's configuration: settings bound from BepInEx/config/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        readonly Dictionary<(string, string), string> _values = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        /// <summary>
        /// Only reads the file. Unlike BepInEx, it never creates or writes it, so the defaults that
        /// get bound never reach the disk.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // If a key was already bound with another type, this makes a fresh entry that replaces
            // the old one. BepInEx would cast the stored entry and throw.
            if (_entries.TryGetValue((section, key), out object old) && old is ConfigEntry<T> same) return same;
            T value = defaultValue;
            if (_values.TryGetValue((section, key), out string text) && TryParse(text, out T parsed)) value = parsed;
            var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), configDescription, value);
            _entries[(section, key)] = entry;
            return entry;
        }

        static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), text, true);
                else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public partial class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is dropped, so values are never checked or clamped the way BepInEx does
        /// with an acceptable range or list.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues, params object[] tags)
        {
            Description = description;
            Tags = tags;
        }
        public string Description { get; }
        public object[] Tags { get; }
    }

    public partial class ConfigEntry<T>
    {
        public ConfigEntry(ConfigDefinition definition, ConfigDescription description, T value)
        {
            Definition = definition;
            Description = description;
            Value = value;
        }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public T Value { get; set; }
    }
}
