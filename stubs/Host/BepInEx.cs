// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin with its
// config file and log, and HarmonyX's UnpatchSelf. Paths.ConfigPath is set by the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string name;

        public ManualLogSource(string sourceName) => name = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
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

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly (string, string) id;
        readonly ConfigDescription description;
        T current;

        internal ConfigEntry(ConfigFile file, (string, string) id, ConfigDescription description, T value)
        {
            this.file = file;
            this.id = id;
            this.description = description;
            Value = value;
        }

        // A set is clamped to the entry's range and saved.
        public T Value
        {
            get => current;
            set
            {
                current = description?.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
                file.Set(id, current is bool b ? (b ? "true" : "false") : Convert.ToString(current, CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// A .cfg file: "[Section]", "## description" and "Key = value" lines. Values that no entry
    /// binds are kept as they were.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string Section, string Key), string> values = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), string> descriptions = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        internal ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && equals > 0) values[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value already in the file wins over the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var id = (section, key);
            descriptions[id] = configDescription?.Description;
            var value = defaultValue;
            if (values.TryGetValue(id, out var text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, id, configDescription, value);
            entries[id] = entry;
            return entry;
        }

        // What a settings window uses to reach a bound entry.
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.GetValueOrDefault((section, key)) as ConfigEntry<T>;
            return entry != null;
        }

        internal void Set((string, string) id, string text)
        {
            values[id] = text;
            var file = new StringBuilder();
            foreach (var section in values.Keys.Select(k => k.Section).Distinct())
            {
                file.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in values.Keys.Where(k => k.Section == section))
                {
                    if (descriptions.TryGetValue(entry, out var description)) file.AppendLine("## " + description);
                    file.AppendLine($"{entry.Key} = {values[entry]}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, file.ToString());
        }
    }
}

namespace HarmonyLib
{
    // HarmonyX's name, which Lib.Harmony spells UnpatchAll(id): removes this instance's patches only.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
