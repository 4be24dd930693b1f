// Stand-in for the plug-in host's library (BepInEx: plug-in attributes, BasePlugin, logging, settings files,
// paths) and for its loader (BepInEx.Bootstrap.Chainloader), which the host program calls to find the plug-ins
// in its plugins folder, give each its log and its config file, order them by dependency and load them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = ".";
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        internal static void SetGameRoot(string root) => GameRootPath = Path.GetFullPath(root);
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// The levels here are plain sequential values; in BepInEx LogLevel is a flags enum (Fatal = 1,
    /// Error = 2, Warning = 4 and on, with None and All), so there levels combine into filters.
    /// </summary>
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        /// <summary>Where every log line goes; the host prints them.</summary>
        public static Action<string> Sink = Console.WriteLine;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Every line goes straight to Sink; in BepInEx the source raises its LogEvent, and the
        /// registered listeners, such as the console and the disk log, filter and write it.
        /// </summary>
        public void Log(LogLevel level, object data) => Sink($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string Describe() => string.Format(CultureInfo.InvariantCulture, "{0} to {1}", MinValue, MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract object DefaultBoxed { get; }
        internal ConfigFile File;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public T DefaultValue { get; internal set; }
        public override object DefaultBoxed => DefaultValue;

        /// <summary>The setting's value, kept inside its acceptable range; setting it saves the file.</summary>
        public T Value
        {
            get => _value;
            // Every assignment clamps, stores and saves the file, even when the value is
            // unchanged; BepInEx returns early on an equal value, raises SettingChanged and saves
            // only when the file's SaveOnConfigSet is on.
            set
            {
                _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                File?.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void Load(T v) { _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v; }
    }

    /// <summary>A plug-in's settings file: sections of "Key = value" lines under comments that describe them.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fromFile = new();
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly BepInPlugin _owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) _fromFile[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = configDescription };
            entry.Load(defaultValue);
            if (_fromFile.TryGetValue((section, key), out var text))
            {
                // Convert.ChangeType cannot turn a string into an enum, so an enum setting always
                // keeps its default here and logs this warning; BepInEx's TOML converter reads
                // enums.
                try { entry.Load((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { Console.WriteLine($"[Warning:    Config] {section}.{key}: '{text}' is not a {typeof(T).Name}; the default is kept."); }
            }
            entry.File = this;
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            using var w = new StreamWriter(ConfigFilePath);
            if (_owner != null) w.WriteLine($"## Settings of {_owner.Name} {_owner.Version} ({_owner.GUID})");
            // Only bound entries are written, so a key read from the file that nothing has bound
            // is lost at the first save; BepInEx writes such orphaned entries back.
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine();
                w.WriteLine($"[{group.Key}]");
                foreach (var e in group)
                {
                    w.WriteLine();
                    if (!string.IsNullOrEmpty(e.Description?.Description)) w.WriteLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    w.WriteLine($"# {e.BoxedValue.GetType().Name}, default {Text(e.DefaultBoxed)}" + (e.Description?.AcceptableValues != null ? ", from " + e.Description.AcceptableValues.Describe() : ""));
                    w.WriteLine($"{e.Key} = {Text(e.BoxedValue)}");
                }
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public abstract void Load();
        public virtual bool Unload() => false;

        /// <summary>Adds the behaviour to the host's own persistent object, so the engine updates it.</summary>
        public T AddComponent<T>() where T : MonoBehaviour => Bootstrap.Chainloader.Manager.AddComponent<T>();
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The persistent object plug-ins attach their behaviours to.</summary>
        public static GameObject Manager { get; private set; }
        public static readonly List<BasePlugin> Plugins = new();

        /// <summary>Loads every plug-in below BepInEx/plugins (and the extra folders), dependencies first.</summary>
        public static void Start(string gameRoot, IEnumerable<string> extraFolders = null)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            var log = new ManualLogSource("BepInEx");
            Manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(Manager);
            AssemblyLoadContext.Default.Resolving += (ctx, name) =>
                AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);

            var found = new List<(Type type, BepInPlugin meta)>();
            var folders = new[] { Paths.PluginPath }.Concat(extraFolders ?? Array.Empty<string>());
            foreach (var dll in folders.Where(Directory.Exists).SelectMany(f => Directory.GetFiles(f, "*.dll", SearchOption.AllDirectories)))
            {
                Assembly asm;
                try { asm = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(dll)); }
                catch (Exception e) { log.LogWarning($"Skipping {Path.GetFileName(dll)}: {e.Message}"); continue; }
                foreach (var t in asm.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract))
                    if (t.GetCustomAttribute<BepInPlugin>() is { } meta) found.Add((t, meta));
            }
            log.LogMessage($"{found.Count} plugin(s) to load");

            // A GUID found twice makes ToDictionary throw, which ends Start before anything loads;
            // BepInEx keeps the newest version and skips the others.
            var byGuid = found.ToDictionary(f => f.meta.GUID);
            var order = new List<(Type type, BepInPlugin meta)>();
            var visiting = new HashSet<string>();
            void Visit((Type type, BepInPlugin meta) p)
            {
                if (order.Contains(p) || !visiting.Add(p.meta.GUID)) return;
                foreach (var dep in p.type.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dep.DependencyGUID, out var d)) Visit(d);
                order.Add(p);
            }
            foreach (var p in found) Visit(p);

            foreach (var (type, meta) in order)
            {
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !byGuid.ContainsKey(d.DependencyGUID)).ToList();
                // A hard dependency only has to have been found, not loaded; BepInEx also skips a
                // plug-in whose dependency failed to load.
                if (missing.Count > 0) { log.LogError($"{meta.Name} needs {string.Join(", ", missing.Select(m => m.DependencyGUID))}; not loaded."); continue; }
                try
                {
                    log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                    // The plug-in stays in Plugins even if its Load throws; BepInEx removes a
                    // plug-in whose loading failed.
                    Plugins.Add(plugin);
                    plugin.Load();
                }
                catch (Exception e) { log.LogError($"Error loading [{meta.Name} {meta.Version}]: {e}"); }
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}
