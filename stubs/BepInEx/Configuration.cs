// Stand-in for BepInEx's configuration: a real working .cfg file of sections and keys, bound
// entries with ranges, and change events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public string GetSerializedValue() => BoxedValue is IFormattable number
            ? number.ToString(null, CultureInfo.InvariantCulture)
            : BoxedValue is bool flag ? (flag ? "true" : "false") : (string)BoxedValue;

        /// <summary>Sets the value from its text; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string text)
        {
            // Only string, bool and float entries are parsed here, so an entry of any other type,
            // such as int or an enum, keeps its value. BepInEx converts those types as well.
            if (SettingType == typeof(string))
                BoxedValue = text;
            else if (SettingType == typeof(bool) && bool.TryParse(text, out bool flag))
                BoxedValue = flag;
            else if (SettingType == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                BoxedValue = number;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description) => value = defaultValue;

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        public T Value
        {
            get => value;
            set
            {
                T clamped = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped))
                    return;
                this.value = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        private Dictionary<(string, string), string> stored = new();
        private bool reloading;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                stored = Read();
            if (saveOnInit)
                Save();
        }

        public IEnumerable<ConfigEntryBase> Entries => entries.Values;

        /// <summary>Binds an entry to the stored value when the file has one, else to the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase known))
                return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (stored.TryGetValue((section, key), out string text))
            {
                reloading = true;
                try { entry.SetSerializedValue(text); }
                finally { reloading = false; }
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    values[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return values;
        }

        /// <summary>Writes every entry: sections, then keys, in ordinal order, each under its description.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            // Only bound entries are written, each under its description alone. BepInEx also keeps
            // keys read from the file that no Bind has claimed yet, and it writes type and
            // default-value lines. Here a key in the file that is not yet bound is lost at the
            // next Save.
            var text = new List<string> { "## Settings file was created by plugin" };
            foreach (var section in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Add("");
                text.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section.OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    text.Add("");
                    foreach (string line in (entry.Description?.Description ?? "").Split('\n'))
                        text.Add("## " + line);
                    text.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, text);
        }

        /// <summary>Reads the file back into the bound entries, raising SettingChanged for each changed one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reload()
        {
            stored = Read();
            reloading = true;
            try
            {
                foreach (var pair in entries)
                    if (stored.TryGetValue(pair.Key, out string text))
                        pair.Value.SetSerializedValue(text);
            }
            finally { reloading = false; }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !reloading)
                Save();
        }
    }
}
