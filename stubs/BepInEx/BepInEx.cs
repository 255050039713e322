// Stand-in for BepInEx, the mod loader that hosts the plug-in inside the game (not served on NuGet):
// only what the plug-in and the add-on stand-ins call. ManualLogSource writes each line to the console.
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Imitates the BepInEx plug-in attributes, plug-in base class, chainloader registry, log
    /// source and config entry. Log lines go straight to the console, whereas BepInEx passes them
    /// to its registered log listeners.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ManualLogSource logger;

        /// <summary>The plug-in's log, named after its BepInPlugin attribute.</summary>
        protected ManualLogSource Logger
        {
            get
            {
                if (logger == null)
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
                    logger = new ManualLogSource(meta?.Name ?? GetType().Name);
                }
                return logger;
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID, filled by the host before the plug-ins' Awake.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Setting Value here only stores it, while in BepInEx the setter also raises
        /// SettingChanged.
        /// </summary>
        public T Value { get; set; }
    }
}
