// Stand-in for BepInEx's configuration (the host program is not rebuilt). A ConfigFile reads its
// .cfg when it is made, a value written there wins over the default when its entry is bound, and
// the file is written with every bound entry after each bind and each change.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, ConfigDescription description, object defaultValue)
        {
            ConfigFile = configFile;
            Definition = definition;
            Description = description;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        public event EventHandler SettingChanged;

        internal abstract void SetSerializedValue(string text);

        internal string GetSerializedValue()
        {
            return Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        }

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.Save();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, description, defaultValue)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get { return m_value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get { return m_value; }
        }

        // A value that cannot be read as T leaves the default in place.
        internal override void SetSerializedValue(string text)
        {
            try
            {
                // A value that cannot be parsed is dropped silently in this stub, whereas BepInEx
                // logs a warning naming the setting.
                m_value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
            }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> m_savedValues;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            m_savedValues = ReadFile();
        }

        public string ConfigFilePath { get; }

        // A key already bound returns its entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase bound = m_entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            string saved;
            if (m_savedValues.TryGetValue(section + "\n" + key, out saved)) entry.SetSerializedValue(saved);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        // "[Section]" starts a section, "Key = Value" sets a value, and lines starting with # are
        // comments.
        private Dictionary<string, string> ReadFile()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int separator = line.IndexOf('=');
                if (separator <= 0) continue;
                values[section + "\n" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            return values;
        }

        public void Save()
        {
            var text = new StringBuilder();
            string section = null;
            // Entries are written in bind order, so a section bound again after another gets a
            // second header. Values read from the file that no entry binds are dropped. BepInEx
            // instead groups entries by section and keeps such orphaned values.
            foreach (ConfigEntryBase entry in m_entries)
            {
                if (entry.Definition.Section != section)
                {
                    section = entry.Definition.Section;
                    text.Append('[').Append(section).Append("]\n\n");
                }
                if (entry.Description != null) text.Append("## ").Append(entry.Description.Description).Append('\n');
                // This stub writes no setting-type line, which BepInEx puts before the default
                // value.
                text.Append("# Default value: ").Append(Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
