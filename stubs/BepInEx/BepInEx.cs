// Stand-in for the BepInEx loader: plug-in attributes, BaseUnityPlugin with its Config and Logger,
// and a chainloader that loads plug-in types in dependency order onto one GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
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

    [Flags]
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Real BepInEx also has a constructor that takes a minimum dependency version and checks
        /// it at load time; this stub has no version check.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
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

        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Adds the plug-in types to the manager object, dependencies first (so the engine sends
        /// each one Awake in that order). A plug-in whose hard dependency is missing is skipped.
        /// </summary>
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var byGuid = pluginTypes.ToDictionary(type => type.GetCustomAttribute<BepInPlugin>().GUID);
            var visited = new HashSet<string>();
            void Load(string guid)
            {
                if (!visited.Add(guid)) return;
                Type type = byGuid[guid];
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    // A listed dependency that fails to load still counts as met here, because
                    // only a dependency that is absent from the list is checked; real BepInEx
                    // skips a plug-in whose hard dependency did not load.
                    if (byGuid.ContainsKey(dependency.DependencyGUID))
                        Load(dependency.DependencyGUID);
                    else if (!PluginInfos.ContainsKey(dependency.DependencyGUID) && (dependency.Flags & DependencyFlags.SoftDependency) == 0)
                    {
                        Console.WriteLine($"[Error  :   BepInEx] Could not load [{guid}] because it has a missing dependency: {dependency.DependencyGUID}");
                        return;
                    }
                }
                var info = new PluginInfo();
                PluginInfos[guid] = info;
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
            foreach (string guid in byGuid.Keys)
                Load(guid);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Real BepInEx's LogLevel also has None, Fatal, Error, Message and All, and uses the same
    /// values for the three kept here.
    /// </summary>
    public enum LogLevel
    {
        Warning = 4,
        Info = 16,
        Debug = 32,
    }

    /// <summary>Prints "[Level  :Name] message" lines to the console.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;
        /// <summary>
        /// This Value is read-only; in real BepInEx it can be set, which raises SettingChanged.
        /// </summary>
        public T Value { get; }
    }

    /// <summary>
    /// A "[Section]" / "Key = value" file. Bind returns the value written in the file, and writes
    /// the default with its description when the key is missing.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<(string Section, string Key, string Value, string Description)> entries = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    entries.Add((section, line.Substring(0, split).Trim(), line.Substring(split + 1).Trim(), null));
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int index = entries.FindIndex(entry => entry.Section == section && entry.Key == key);
            if (index >= 0)
            {
                var entry = entries[index];
                entries[index] = (section, key, entry.Value, description);
                try
                {
                    // Convert.ChangeType cannot produce enum values, which real BepInEx converts.
                    // Only FormatException falls back to the default, so an enum setting or an
                    // out-of-range number throws here.
                    return new ConfigEntry<T>((T)Convert.ChangeType(entry.Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture));
                }
                catch (FormatException)
                {
                    entries[index] = (section, key, Format(defaultValue), description);
                }
            }
            else
                entries.Add((section, key, Format(defaultValue), description));
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        private static string Format(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var group in entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                writer.WriteLine();
                foreach (var entry in group)
                {
                    if (entry.Description != null)
                        writer.WriteLine($"## {entry.Description}");
                    writer.WriteLine($"{entry.Key} = {entry.Value}");
                    writer.WriteLine();
                }
            }
        }
    }
}
