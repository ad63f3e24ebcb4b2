// Stand-in for BepInEx's configuration (BepInEx.Configuration): only what RainCycler, the other
// plug-in stand-ins and the host call. Reads and writes BepInEx's .cfg format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            // Only nulls are rejected here. BepInEx also throws ArgumentException for a section or
            // key that contains characters such as '=', '[', ']', a quote, a backslash, a tab or a
            // newline, and this stub accepts them.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;

        public override int GetHashCode() => Section.GetHashCode() ^ (Key.GetHashCode() * 31);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            // A null description becomes an empty one here. BepInEx's ConfigDescription throws
            // ArgumentNullException instead.
            Description = description ?? "";
        }

        public string Description { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, System.Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public System.Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlConverter.ToText(BoxedValue, SettingType);

        // An unreadable value is ignored with a warning, as BepInEx does.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlConverter.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                text.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            }
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(TomlConverter.ToText(DefaultValue, SettingType)).Append('\n');
            if (SettingType.IsEnum)
            {
                text.Append("# Acceptable values: ").Append(string.Join(", ", System.Enum.GetNames(SettingType))).Append('\n');
            }
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        // Only a real change is announced (and saved when the file saves on set).
        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value))
                {
                    return;
                }
                this.value = value;
                EventHandler changed = SettingChanged;
                if (changed != null)
                {
                    changed(this, EventArgs.Empty);
                }
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return value; }
            set { Value = (T)value; }
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> order = new List<ConfigDefinition>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        // In the order the entries were bound.
        public ICollection<ConfigDefinition> Keys => order.ToList();

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            order.Add(configDefinition);
            // A value read from the file before anyone bound it.
            if (orphans.TryGetValue(configDefinition, out string text))
            {
                entry.SetSerializedValue(text);
                orphans.Remove(configDefinition);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(configDefinition, out ConfigEntryBase found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        // Known keys take the file's values; unknown ones wait as orphans for a later Bind.
        public void Reload()
        {
            orphans.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2)
                {
                    continue;
                }
                ConfigDefinition definition = new ConfigDefinition(section, split[0].Trim());
                string value = split[1].Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    orphans[definition] = value;
                }
            }
        }

        // Sections in name order, entries in bind order, orphans kept, as BepInEx writes them.
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            if (owner != null)
            {
                text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
                text.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n');
                text.Append('\n');
            }
            var all = order.Select(d => new { Key = d, Entry = entries[d], Value = entries[d].GetSerializedValue() })
                .Concat(orphans.Select(o => new { o.Key, Entry = (ConfigEntryBase)null, o.Value }));
            foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var item in section)
                {
                    text.Append('\n');
                    if (item.Entry != null)
                    {
                        item.Entry.WriteDescription(text);
                    }
                    text.Append(item.Key.Key).Append(" = ").Append(item.Value).Append('\n');
                }
                text.Append('\n');
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    // A main key and modifier keys; stored as "Main" or "Main + Modifier".
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] keys;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // Modifiers are kept exactly as given, with repeats and order. BepInEx drops repeated
            // modifiers and any copy of the main key, then sorts the rest. Because Equals compares
            // serialized text, "A + LeftShift + LeftControl" and "A + LeftControl + LeftShift" are
            // unequal here but equal in BepInEx.
            keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);

        public string Serialize() => keys == null || keys.Length == 0 ? KeyCode.None.ToString() : string.Join(" + ", keys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            // An unknown key name makes Enum.Parse throw out of Deserialize. BepInEx's Deserialize
            // catches the error, logs it and returns Empty. When the call comes through
            // SetSerializedValue, the throw ends up as that method's parse warning instead.
            KeyCode[] parsed = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)System.Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            if (parsed.Length == 0 || parsed[0] == KeyCode.None)
            {
                return Empty;
            }
            return new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Serialize() == other.Serialize();

        public override int GetHashCode() => Serialize().GetHashCode();

        public override string ToString()
        {
            if (MainKey == KeyCode.None)
            {
                return "Not set";
            }
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }).Select(k => k.ToString()));
        }
    }

    // Text forms of the setting types BepInEx supports, culture-independent.
    internal static class TomlConverter
    {
        public static bool CanConvert(System.Type type)
        {
            // Only these types are accepted, so Bind throws here for setting types that BepInEx's
            // converter supports, such as long, decimal, Color or Vector3.
            return type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float)
                || type == typeof(double) || type == typeof(KeyboardShortcut) || type.IsEnum;
        }

        public static string ToText(object value, System.Type type)
        {
            if (type == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (type == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            if (value is IFormattable f)
            {
                return f.ToString(null, CultureInfo.InvariantCulture);
            }
            return value == null ? "" : value.ToString();
        }

        public static object FromText(string text, System.Type type)
        {
            if (type == typeof(string))
            {
                return Unescape(text);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(int))
            {
                return int.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(float))
            {
                return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(double))
            {
                return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            if (type.IsEnum)
            {
                return System.Enum.Parse(type, text, true);
            }
            throw new ArgumentException("Unsupported setting type " + type);
        }

        private static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        }

        private static string Unescape(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length)
                {
                    b.Append(c);
                    continue;
                }
                char n = s[++i];
                b.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return b.ToString();
        }
    }
}
