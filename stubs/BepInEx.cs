// Stand-in for BepInEx 5 (plugin loader, config files, logging): not BepInEx itself. Written from
// the plugin's calls; Paths.ConfigPath and Chainloader.LoadPlugins are stand-in only, for the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>Stand-in only: where config files are read from; a host sets it.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Stand-in only: adds each plugin to a manager object, dependencies first.</summary>
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            var manager = new GameObject("BepInEx_Manager");
            var byGuid = pluginTypes.ToDictionary(t => Meta(t).GUID);
            var loaded = new HashSet<Type>();

            void Load(Type type)
            {
                if (!loaded.Add(type)) return;
                foreach (BepInDependency dep in Attribute.GetCustomAttributes(type, typeof(BepInDependency)))
                {
                    // A dependency that is not among the given types is skipped and the plugin
                    // still loads, unlike BepInEx, which does not load a plugin whose hard
                    // dependency is missing.
                    if (byGuid.TryGetValue(dep.DependencyGUID, out var depType)) Load(depType);
                }
                PluginInfos[Meta(type).GUID] = new PluginInfo { Metadata = Meta(type) };
                typeof(GameObject).GetMethod(nameof(GameObject.AddComponent))!.MakeGenericMethod(type).Invoke(manager, null);
            }

            foreach (var type in pluginTypes) Load(type);
        }

        private static BepInPlugin Meta(Type t) => (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
    }
}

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
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that MinValue is below MaxValue, unlike BepInEx, which throws in that
        /// case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                var clamped = Clamped(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal void Init(T value) => _value = Clamped(value);

        private T Clamped(T value) => (T)(Description.AcceptableValues?.Clamp(value) ?? value);
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            // This stub only reads an existing file and never creates or writes it, unlike
            // BepInEx, which saves bound entries to the file.
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    var eq = line.IndexOf('=');
                    _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each Bind makes a new entry, unlike BepInEx, which returns the entry already bound
            // to the same section and key.
            var entry = new ConfigEntry<T> { Definition = new ConfigDefinition(section, key), Description = configDescription };
            var value = defaultValue;
            if (_fileValues.TryGetValue((section, key), out var text))
            {
                // Text that does not parse throws here, unlike BepInEx, which logs a warning and
                // keeps the default.
                value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            entry.Init(value);
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);

        /// <summary>
        /// Writes straight to the console, unlike BepInEx, which passes log events to its
        /// listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{_sourceName}] {data}");
    }
}
