// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Logging, BepInEx.Configuration,
// BepInEx.Bootstrap): written for this repository. It plays the loader's part: it starts the
// plug-ins of the assemblies the host gives it, logs to standard output and keeps each plug-in's
// settings in BepInEx/config/GUID.cfg under the working directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// MinimumDependencyVersion is dropped here, so no version is checked, unlike BepInEx,
        /// which refuses a plug-in whose dependency is older than this.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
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

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigEntry<T>
    {
        private readonly AcceptableValueBase range;
        private T value;

        internal ConfigEntry(T value, AcceptableValueBase range)
        {
            this.range = range;
            Value = value;
        }

        // A value outside the acceptable range is clamped into it.
        public T Value
        {
            get => value;
            // Setting Value only clamps it and never writes the file, unlike BepInEx, where a set
            // value is saved by default and raises SettingChanged.
            set => this.value = range == null ? value : (T)range.Clamp(value);
        }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        // Section and key to the value's text as the file holds it.
        private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), (string description, object entry)> bound = new Dictionary<(string, string), (string, object)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (bound.TryGetValue((section, key), out var known))
                return (ConfigEntry<T>)known.entry;
            T value = values.TryGetValue((section, key), out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T>(value, configDescription.AcceptableValues);
            values[(section, key)] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
            bound[(section, key)] = (configDescription.Description, entry);
            Save();
            return entry;
        }

        private void Save()
        {
            var lines = new List<string>();
            foreach (var section in values.Keys.Select(k => k.Item1).Distinct())
            {
                lines.Add("[" + section + "]");
                foreach (var pair in values.Where(p => p.Key.Item1 == section))
                {
                    lines.Add("");
                    if (bound.TryGetValue(pair.Key, out var known))
                        lines.Add("## " + known.description);
                    // Only the description is written above each key, unlike BepInEx, which also
                    // writes the setting's type, default value and acceptable values.
                    lines.Add(pair.Key.Item2 + " = " + pair.Value);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The host's start: loads the plug-in classes of the given assemblies, each after those it
        // depends on, each on its own GameObject.
        public static void Start(params Assembly[] assemblies)
        {
            var pending = assemblies.SelectMany(assembly => assembly.GetTypes())
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            while (pending.Count > 0)
            {
                // A plug-in waits only on dependencies that are still pending, so a dependency
                // that was never given counts as met, unlike BepInEx, which skips a plug-in whose
                // hard dependency is missing.
                Type next = pending.FirstOrDefault(type => type.GetCustomAttributes<BepInDependency>()
                    .All(dependency => pending.All(other => other.GetCustomAttribute<BepInPlugin>().GUID != dependency.DependencyGUID)));
                if (next == null)
                {
                    Log.LogError("Circular plug-in dependencies: " + string.Join(", ", pending.Select(type => type.Name)));
                    return;
                }
                pending.Remove(next);
                var metadata = next.GetCustomAttribute<BepInPlugin>();
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                try
                {
                    var plugin = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(next);
                    PluginInfos[metadata.GUID] = new PluginInfo { Instance = plugin };
                }
                catch (Exception error)
                {
                    Log.LogError("Error loading [" + metadata.Name + "]: " + error);
                }
            }
        }
    }
}
