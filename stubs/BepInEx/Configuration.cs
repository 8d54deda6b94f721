// Stand-in for BepInEx.Configuration: a .cfg file of sections and "key = value" lines, its typed
// entries, their descriptions and acceptable ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public override bool Equals(object obj) => obj is ConfigDefinition other && other.Section == Section && other.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>
        /// A value that Convert.ChangeType cannot parse throws here and so stops Reload or Bind,
        /// unlike BepInEx, which catches the failure, logs a warning and leaves the setting as it
        /// was.
        /// </summary>
        public void SetSerializedValue(string value) =>
            BoxedValue = Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);

        protected object ClampValue(object value) => Description.AcceptableValues?.Clamp(value) ?? value;

        internal void WriteDescription(StringBuilder text)
        {
            text.AppendLine("## " + Description.Description);
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + Convert.ToString(DefaultValue, CultureInfo.InvariantCulture));
            if (Description.AcceptableValues != null) text.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) =>
            _value = (T)ClampValue(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        /// <summary>Values read from the file for keys not bound yet.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out string saved)) entry.SetSerializedValue(saved);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            string section = null;
            // Only bound entries are written, in bind order, with a header each time the section
            // changes, so values still held in _orphans vanish from the file; BepInEx also writes
            // its orphaned entries and groups the entries by section with the sections sorted.
            foreach (var entry in _entries.Values)
            {
                if (entry.Definition.Section != section)
                {
                    section = entry.Definition.Section;
                    text.AppendLine($"[{section}]").AppendLine();
                }

                entry.WriteDescription(text);
                text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Reads the file again; each changed entry raises SettingChanged. The file is not rewritten meanwhile.</summary>
        public void Reload()
        {
            bool saveOnSet = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }

                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else _orphans[definition] = value;
                }
            }
            finally
            {
                SaveOnConfigSet = saveOnSet;
            }
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }
    }
}
