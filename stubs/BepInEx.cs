// Stand-in for BepInEx 6 (IL2CPP): the plugin attribute, the game folder's paths, the IL2CPP plugin base
// class, configuration files in BepInEx's .cfg text format, and the log sources with their listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Marks the plugin's class with its id, name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Where things are in the game folder.</summary>
    public static class Paths
    {
        /// <summary>Points every path into a game folder (the host does this before loading plugins).</summary>
        public static void SetGameRootPath(string gameRootPath) => GameRootPath = Path.GetFullPath(gameRootPath);

        private static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>The base of an IL2CPP plugin: its config file and log source come from its BepInPlugin attribute.</summary>
    public abstract class BasePlugin
    {
        private static GameObject _manager;

        protected BasePlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds a T to BepInEx's own kept-alive GameObject, registering T with IL2CPP first.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<T>()) ClassInjector.RegisterTypeInIl2Cpp<T>();
            return _manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file: [Section] headers, `Key = value` lines, `#` comments. Binding a setting reads
    /// its stored value; setting a value saves the file.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        /// <summary>Values read from the file that no Bind has claimed (yet), kept when saving.</summary>
        private readonly Dictionary<(string Section, string Key), string> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        private string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (var e in _entries)
                if (e.Section == section && e.Key == key)
                    return e as ConfigEntry<T> ?? throw new ArgumentException($"[{section}] {key} is already bound as {e.SettingType.Name}");

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_orphans.Remove((section, key), out var stored)) entry.SetSerializedValue(stored);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                _orphans[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>Writes every setting, by section, each with its description and default as comments.</summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            var sections = _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var e in _entries.Where(e => e.Section == section))
                {
                    sb.Append('\n');
                    foreach (var line in e.Description.Description.Split('\n'))
                        if (line.Length > 0) sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null)
                        sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                    sb.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                sb.Append('\n');
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    /// <summary>What a setting is for, and the values it accepts.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest accepted value.</summary>
        internal abstract object Clamp(object value);

        /// <summary>The comment line the file shows for it.</summary>
        internal abstract string ToDescriptionString();
    }

    /// <summary>Values between a minimum and a maximum, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        private T MinValue { get; }
        private T MaxValue { get; }

        internal override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        internal override string ToDescriptionString()
            => $"# Acceptable value range: From {ConfigEntryBase.Serialize(MinValue)} to {ConfigEntryBase.Serialize(MaxValue)}";
    }

    /// <summary>One setting of a config file.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        internal string Section { get; }
        internal string Key { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }
        internal ConfigDescription Description { get; }

        internal abstract string GetSerializedValue();

        /// <summary>A value as the file writes it: invariant culture, booleans in lower case.</summary>
        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>The setting's value; setting a new one saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                var clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                ConfigFile.Save();
            }
        }

        private T Clamp(T value)
            => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        internal override string GetSerializedValue() => Serialize(_value);

        /// <summary>Takes the value from the file's text; text that doesn't parse leaves the value as it is.</summary>
        internal void SetSerializedValue(string text)
        {
            try
            {
                object parsed = typeof(T) == typeof(string) ? text
                    : typeof(T) == typeof(bool) ? bool.Parse(text)
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                _value = Clamp((T)parsed);
            }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException)
            {
                // As BepInEx does, a value that doesn't read keeps the default.
            }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    /// <summary>One log line: its data, level and source.</summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
    }

    /// <summary>Receives every log line whose level it listens to.</summary>
    public interface ILogListener : IDisposable
    {
        LogLevel LogLevelFilter { get; }
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();

        /// <summary>Hands a line to each listener that wants its level.</summary>
        internal static void Send(object sender, LogEventArgs e)
        {
            ILogListener[] listeners;
            lock (Listeners) listeners = Listeners.ToArray();
            foreach (var listener in listeners)
                if ((listener.LogLevelFilter & e.Level) != 0) listener.LogEvent(sender, e);
        }
    }

    /// <summary>A named log source; what it logs goes to Logger.Listeners.</summary>
    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Send(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
