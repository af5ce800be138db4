// Stand-in for BepInEx, the loader that adds plug-ins to the game, which no registry serves:
// the plug-in attributes, BaseUnityPlugin with Info, Logger (to the console) and Config, a
// ConfigFile that reads "[Section]" and "Key = value" lines and gives the default for the rest.
namespace BepInEx
{
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using System;
    using System.IO;
    using System.Reflection;
    using UnityEngine;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The GUID and flags are dropped here; BepInEx keeps them on the attribute as
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        // BepInEx/config under the folder the game runs in.
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public sealed class PluginInfo
    {
        internal PluginInfo(string location) => Location = location;

        // The plug-in's DLL.
        public string Location { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("No BepInPlugin attribute.");
            Info = new PluginInfo(GetType().Assembly.Location);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    using System;

    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source,8}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source,8}] {data}");
    }
}

namespace BepInEx.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> values = new();

        /// <summary>
        /// saveOnInit is ignored and no file is ever written; BepInEx creates the file when it is
        /// missing and saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (!File.Exists(configPath))
                return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.IndexOf('=') is > 0 and var split)
                    values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        /// <summary>
        /// The description is ignored and the entry is never added to the file; BepInEx writes both
        /// to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (values.TryGetValue((section, key), out var text))
            {
                try
                {
                    return new((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (FormatException)
                {
                }
            }
            return new(defaultValue);
        }
    }
}
