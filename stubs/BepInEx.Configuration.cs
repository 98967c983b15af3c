// Stand-in for the BepInEx loader's configuration file. It does the real work, since every job of
// the plug-in reads it: entries bound with defaults, values read from and written to the cfg file,
// range clamps, change events, reload and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values as written in the file, kept for the entries that are bound later.</summary>
        private Dictionary<ConfigDefinition, string> _fromFile = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) _fromFile = ReadFile();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            // A key bound a second time replaces the earlier entry here; BepInEx instead returns
            // the entry already bound for that section and key.
            _entries[definition] = entry;
            if (_fromFile.TryGetValue(definition, out string text)) entry.SetText(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Writes only the description and the key = value lines; BepInEx also writes a header and,
        /// as comments, the setting's type, its default value and its acceptable values.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath))
            {
                foreach (var section in _entries.Values.GroupBy(e => e.Definition.Section))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var entry in section)
                    {
                        writer.WriteLine();
                        writer.WriteLine("## " + entry.Description.Description);
                        writer.WriteLine(entry.Definition.Key + " = " + Write(entry.BoxedValue));
                    }
                    writer.WriteLine();
                }
            }
        }

        public void Reload()
        {
            _fromFile = ReadFile();
            foreach (var entry in _entries.Values)
                if (_fromFile.TryGetValue(entry.Definition, out string text)) entry.SetText(text);
        }

        internal void OnSettingChanged(bool save)
        {
            // Raised with EventArgs.Empty; the BepInEx ConfigFile.SettingChanged event passes
            // SettingChangedEventArgs naming the entry that changed.
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (save && SaveOnConfigSet) Save();
        }

        private Dictionary<ConfigDefinition, string> ReadFile()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                values[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        private static string Write(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return text;
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private object _value;

        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            _file = file;
            Definition = definition;
            SettingType = settingType;
            Description = description;
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        internal ConfigDefinition Definition { get; }
        internal Type SettingType { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public event EventHandler SettingChanged;

        public object BoxedValue
        {
            get => _value;
            set => Set(value, true);
        }

        /// <summary>A value from the file; one that can't be read keeps the value the entry had.</summary>
        internal void SetText(string text)
        {
            object value;
            try { value = ConfigFile.Read(text, SettingType); }
            catch (Exception) { return; }
            Set(value, false);
        }

        private void Set(object value, bool save)
        {
            if (Description.AcceptableValues != null) value = Description.AcceptableValues.Clamp(value);
            if (Equals(value, _value)) return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            _file.OnSettingChanged(save);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
        }

        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value;
        }
    }

    public sealed class KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers).ToArray();
        }

        /// <summary>True when the main key went down this frame with every modifier held.</summary>
        public bool IsDown() => Input.GetKeyDown(_keys[0]) && _keys.Skip(1).All(Input.GetKey);

        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => string.Join(" + ", _keys);
        public bool Equals(KeyboardShortcut other) => other != null && _keys.SequenceEqual(other._keys);
        public override bool Equals(object obj) => Equals(obj as KeyboardShortcut);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
