// Stand-in for BepInEx.Configuration: a .cfg file of [sections] and "key = value" lines. Bind
// returns the value found in the file, else the default, and writes every entry back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigFile ConfigFile { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal string Serialize() => ConfigFile.ToText(BoxedValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, typeof(T), defaultValue, description) => m_value = defaultValue;

        public T Value
        {
            get => m_value;
            set
            {
                if (Equals(m_value, value)) return;
                m_value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => m_value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly BepInPlugin m_owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => m_entries.Count;
        public IEnumerable<ConfigEntryBase> Entries => m_entries;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            m_owner = ownerMetadata;
            // An existing file is read and then rewritten when saveOnInit is true; BepInEx saves
            // on init only when no file exists yet.
            Reload();
            if (saveOnInit) Save();
        }

        public void Reload()
        {
            // Only the table of file values is refilled, so entries already bound keep their
            // values; BepInEx applies reloaded values to them.
            m_fileValues.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase e in m_entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (m_fileValues.TryGetValue((section, key), out string text))
            {
                // A bad value is reported through Debug.LogWarning, which in this stub never
                // reaches Logger.Listeners; BepInEx logs this warning through its own logger.
                try { entry.BoxedValue = FromText(text, typeof(T)); }
                catch (Exception) { Debug.LogWarning($"Config value of setting \"{section}.{key}\" could not be parsed and will be ignored: {text}"); }
            }
            m_entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (m_owner != null)
                sb.Append($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}\n## Plugin GUID: {m_owner.GUID}\n\n");
            var bound = new HashSet<(string, string)>(m_entries.Select(e => (e.Section, e.Key)));
            var sections = m_entries.Select(e => e.Section).Concat(m_fileValues.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in m_entries.Where(e => e.Section == section))
                {
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialize()).Append("\n\n");
                }
                foreach (var orphan in m_fileValues.Where(kv => kv.Key.Item1 == section && !bound.Contains(kv.Key)))
                    sb.Append(orphan.Key.Item2).Append(" = ").Append(orphan.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string ToText(object value)
        {
            switch (value)
            {
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case double d: return d.ToString(CultureInfo.InvariantCulture);
                case Vector3 v: return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", v.x, v.y, v.z);
                case IFormattable fm: return fm.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        internal static object FromText(string text, Type type)
        {
            // Strings are read and, in ToText, written as they stand, so a value with a line break
            // splits the file; BepInEx escapes them.
            if (type == typeof(string)) return text;
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Vector3))
            {
                float[] xyz = text.Trim('{', '}').Split(',').Select(p => float.Parse(p.Split(':')[1], CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(xyz[0], xyz[1], xyz[2]);
            }
            // Any other type throws here, so Bind ignores its file value; BepInEx also converts
            // types such as long, decimal and Color.
            throw new NotSupportedException("No converter for " + type);
        }
    }
}
