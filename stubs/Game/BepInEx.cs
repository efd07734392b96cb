/*
 * Stand-in for the mod loader (BepInEx 5 API): plug-in attributes and base class, a config file
 * kept in memory, a console log source, and a chainloader that creates the plug-ins of the
 * assemblies it is given, each after the plug-ins it depends on.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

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
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Creates every plug-in class of the assemblies on one manager object. A plug-in whose
        /// hard dependency is not among them is not created; a missing soft dependency is fine.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            // Plug-ins come from the assemblies passed in, unlike BepInEx's Chainloader.Start,
            // which takes no arguments and finds its plug-in assemblies by scanning the plugins
            // folder.
            Dictionary<string, Type> plugins = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            GameObject manager = new("BepInEx_Manager");
            foreach (Type type in plugins.Values)
            {
                Load(type, plugins, manager);
            }
        }

        private static bool Load(Type type, Dictionary<string, Type> plugins, GameObject manager)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            if (PluginInfos.ContainsKey(metadata.GUID))
            {
                return true;
            }
            foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
            {
                bool loaded = plugins.TryGetValue(dependency.DependencyGUID, out Type other) &&
                    Load(other, plugins, manager);
                if (!loaded && dependency.Flags == BepInDependency.DependencyFlags.HardDependency)
                {
                    Console.WriteLine("[Error  :   BepInEx] " + metadata.Name + " is missing " + dependency.DependencyGUID);
                    return false;
                }
            }
            PluginInfo info = new() { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            return true;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public ConfigEntry(T value) => Value = value;

        public T Value { get; set; }
    }

    /// <summary>
    /// Keeps its entries in memory; the path is only remembered.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, object> m_entries = new();

        /// <summary>
        /// The saveOnInit argument is ignored and the path is never read or written, unlike
        /// BepInEx's ConfigFile, which loads a file that exists at the path or, when saveOnInit is
        /// set, saves a new one.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit) => ConfigFilePath = configPath;

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            string name = section + "." + key;
            if (!m_entries.TryGetValue(name, out object entry))
            {
                m_entries[name] = entry = new ConfigEntry<T>(defaultValue);
            }
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error  ", data);

        /// <summary>
        /// Each entry goes straight to the console, unlike BepInEx's log source, which raises an
        /// event that its registered listeners, such as the console and disk logs, write out.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}
