// Stand-in for BepInEx.Configuration (ConfigFile, ConfigEntry<T>, ConfigDescription, AcceptableValueRange<T>): reads and writes the .cfg file, InvariantCulture, no clamping.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// This stub's AcceptableValueRange has no Clamp or IsValid, unlike BepInEx's, so nothing here
    /// keeps a value inside the range; only the description line is written.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        internal abstract void Load(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            // The setter stores any value without clamping it, raises no SettingChanged event, and
            // saves even when the value is unchanged. BepInEx's setter clamps to AcceptableValues,
            // returns early on an equal value and fires SettingChanged before saving.
            set { _value = value; ConfigFile.OnEntrySet(); }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }

        /// <summary>
        /// Values read from the file are not clamped either, while BepInEx clamps them when it
        /// loads them.
        /// </summary>
        internal override void Load(object value) { _value = (T)value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; written back on Save.
        private readonly List<KeyValuePair<(string, string), string>> _orphans = new List<KeyValuePair<(string, string), string>>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T is accepted here, whereas BepInEx throws ArgumentException for a type its
        /// TomlTypeConverter cannot convert.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (var e in _entries)
            {
                if (e.Section != section || e.Key != key) continue;
                var typed = e as ConfigEntry<T>;
                if (typed == null) throw new ArgumentException("Setting " + section + "/" + key + " is already bound with type " + e.SettingType.Name);
                return typed;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            int i = _orphans.FindIndex(o => o.Key.Item1 == section && o.Key.Item2 == key);
            if (i >= 0)
            {
                object v;
                if (TryParse(_orphans[i].Value, typeof(T), out v)) entry.Load(v);
                _orphans.RemoveAt(i);
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                var entry = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                object v;
                if (entry != null && TryParse(value, entry.SettingType, out v)) entry.Load(v);
                else if (entry == null)
                {
                    _orphans.RemoveAll(o => o.Key.Item1 == section && o.Key.Item2 == key);
                    _orphans.Add(new KeyValuePair<(string, string), string>((section, key), value));
                }
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).AppendLine();
                sb.Append("## Plugin GUID: ").Append(_owner.GUID).AppendLine();
            }
            else sb.AppendLine("## Settings file was created by BepInEx");
            sb.AppendLine();

            var sections = _entries.Select(e => e.Section).Concat(_orphans.Select(o => o.Key.Item1))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append(']').AppendLine();
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    sb.AppendLine();
                    if (e.Description.Description.Length > 0)
                        foreach (string d in e.Description.Description.Replace("\r", "").Split('\n'))
                            sb.Append("## ").Append(d).AppendLine();
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).AppendLine();
                    sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).AppendLine();
                    if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    sb.Append(e.Key).Append(" = ").Append(ToText(e.BoxedValue)).AppendLine();
                }
                foreach (var o in _orphans.Where(o => o.Key.Item1 == section))
                {
                    sb.AppendLine();
                    sb.Append(o.Key.Item2).Append(" = ").Append(o.Value).AppendLine();
                }
                sb.AppendLine();
            }

            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnEntrySet()
        {
            if (SaveOnConfigSet) Save();
        }

        internal static string ToText(object v)
        {
            if (v == null) return "";
            if (v is bool b) return b ? "true" : "false";
            if (v is float f) return f.ToString("R", CultureInfo.InvariantCulture);
            if (v is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            if (v is IFormattable fm) return fm.ToString(null, CultureInfo.InvariantCulture);
            return v.ToString();
        }

        internal static bool TryParse(string s, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = s;
                else if (type == typeof(bool)) value = bool.Parse(s);
                else if (type.IsEnum) value = Enum.Parse(type, s, true);
                else value = Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }
    }
}
