// Stand-in for BepInEx.Configuration (ConfigFile, ConfigEntry): a small .cfg reader/writer so the
// plug-in's settings work here; not BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps settings in memory and on disk: Reload reads raw texts by section and key, Bind wraps
    /// each in a typed entry, and Save rewrites the whole file. Unlike BepInEx, this stub does not
    /// check section and key names for invalid characters.
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) { return other != null && other.Section == Section && other.Key == Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string description)
        {
            ConfigFile = file; Description = description;
        }

        /// <summary>The value as written in the file (invariant culture).</summary>
        public string GetSerializedValue() { return ConfigFile.Serialize(BoxedValue); }

        /// <summary>Takes a value read from the file; an unreadable one leaves the current value.</summary>
        public abstract bool SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public override object BoxedValue { get { return _value; } }

        /// <summary>Setting a different value saves the file.</summary>
        public T Value
        {
            get { return _value; }
            set
            {
                // Unlike BepInEx, this stub raises no SettingChanged event and has no
                // SaveOnConfigSet switch, so every real change saves the file.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
            }
        }

        internal ConfigEntry(ConfigFile file, T defaultValue, string description)
            : base(file, description)
        {
            _value = defaultValue;
        }

        public override bool SetSerializedValue(string text)
        {
            object parsed;
            if (!ConfigFile.TryParse(text, typeof(T), out parsed)) return false;
            _value = (T)parsed;
            return true;
        }
    }

    /// <summary>
    /// A .cfg file: "[Section]" headers, "Key = value" lines, "#" comments. Bind reads the user's
    /// value; when the file or the key is missing it writes the file with every bound setting
    /// (description as "## " lines above "Key = value") and keeps the values of keys not bound yet.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, string> _fileValues = new Dictionary<ConfigDefinition, string>();
        readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            Reload();
            if (saveOnInit && !File.Exists(ConfigFilePath)) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            ConfigEntryBase known;
            if (_entries.TryGetValue(def, out known)) return (ConfigEntry<T>)known;

            var entry = new ConfigEntry<T>(this, defaultValue, description);
            _entries[def] = entry;
            if (!_order.Contains(def)) _order.Add(def);

            string text;
            bool inFile = _fileValues.TryGetValue(def, out text);
            if (inFile) entry.SetSerializedValue(text);
            if (!inFile || !File.Exists(ConfigFilePath)) Save();
            return entry;
        }

        /// <summary>Reads the file again; bound entries take the values found in it.</summary>
        public void Reload()
        {
            _fileValues.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                _fileValues[def] = line.Substring(eq + 1).Trim();
                if (!_order.Contains(def)) _order.Add(def);
            }
            foreach (var pair in _entries)
            {
                string text;
                if (_fileValues.TryGetValue(pair.Key, out text)) pair.Value.SetSerializedValue(text);
            }
        }

        /// <summary>Writes every bound setting and every other key read from the file.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                  .AppendLine().Append("## Plugin GUID: ").Append(_owner.GUID).AppendLine().AppendLine();

            var sections = new List<string>();
            foreach (var def in _order) if (!sections.Contains(def.Section)) sections.Add(def.Section);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                foreach (var def in _order)
                {
                    if (def.Section != section) continue;
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(def, out entry))
                    {
                        if (!string.IsNullOrEmpty(entry.Description))
                            foreach (string d in entry.Description.Replace("\r", "").Split('\n'))
                                sb.Append("## ").Append(d).AppendLine();
                        // Unlike BepInEx, no "# Setting type" or "# Default value" lines are
                        // written between the description and the key.
                        sb.Append(def.Key).Append(" = ").Append(entry.GetSerializedValue()).AppendLine().AppendLine();
                    }
                    else
                    {
                        sb.Append(def.Key).Append(" = ").Append(_fileValues[def]).AppendLine().AppendLine();
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
            foreach (var pair in _entries) _fileValues[pair.Key] = pair.Value.GetSerializedValue();
        }

        internal static string Serialize(object value)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = (text ?? "").Trim();
            var inv = CultureInfo.InvariantCulture;
            try
            {
                // Unlike BepInEx, which will not bind a type its converter does not know, this
                // stub sends any type not listed here to Enum.Parse or Convert.ChangeType.
                if (type == typeof(string)) value = text;
                else if (type == typeof(bool)) { bool b; if (!bool.TryParse(text, out b)) return false; value = b; }
                else if (type == typeof(int)) { int i; if (!int.TryParse(text, NumberStyles.Integer, inv, out i)) return false; value = i; }
                else if (type == typeof(float)) { float x; if (!float.TryParse(text, NumberStyles.Float, inv, out x)) return false; value = x; }
                else if (type == typeof(double)) { double x; if (!double.TryParse(text, NumberStyles.Float, inv, out x)) return false; value = x; }
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, inv);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
