// Stand-in for the BepInEx plug-in loader (not rebuilt): the plug-in base class, its attributes,
// the config file with typed entries, and logging, with only the members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin still gets a config and a log source here, both named
            // after the type; BepInEx itself throws when the attribute is missing.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = meta;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
        }
        /// <summary>
        /// Gives the attribute itself; in BepInEx, Info is a PluginInfo whose Metadata holds the
        /// attribute.
        /// </summary>
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// A writable field that defaults to a temporary folder; in BepInEx this is a property that
        /// the loader sets to its own config folder.
        /// </summary>
        public static string ConfigPath = Path.Combine(Path.GetTempPath(), "bepinex-config");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string name) { SourceName = name; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static class Logger
    {
        /// <summary>Where log lines go; the example host points it at the console.</summary>
        public static Action<string> Listener = _ => { };
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
        internal static void Write(LogLevel level, string source, object data) => Listener($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
        public void SetSerializedValue(string value)
        {
            // Converts with Convert.ChangeType and silently drops only a FormatException;
            // BepInEx's own converter also reads enums and logs a warning for a value it cannot
            // parse.
            try { BoxedValue = Convert.ChangeType(value, SettingType, System.Globalization.CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue) : base(file, definition, typeof(T), defaultValue) { _value = defaultValue; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSet();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Sections and keys in a plain "[Section]" / "key = value" text file.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public IEnumerable<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, definition, defaultValue);
            _entries[definition] = entry;
            if (OrphanedEntries.Remove(definition, out var stored)) entry.SetSerializedValue(stored);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) continue;
                var definition = new ConfigDefinition(section, line[..eq].Trim());
                var value = line[(eq + 1)..].Trim();
                if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[definition] = value;
            }
        }

        /// <summary>
        /// Writes only section headers and key lines; BepInEx also writes each entry's description,
        /// type and default value as comment lines.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var all = _entries.ToDictionary(e => e.Key, e => e.Value.GetSerializedValue());
            foreach (var orphan in OrphanedEntries) all.TryAdd(orphan.Key, orphan.Value);
            var lines = new List<string>();
            foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) lines.Add(e.Key.Key + " = " + e.Value);
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void OnSet() { if (SaveOnConfigSet) Save(); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
