// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Bootstrap, BepInEx.Logging): only what
// RainCycler, the other plug-in stand-ins and the host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out System.Version parsed);
            this.Version = parsed ?? new System.Version(0, 0);
        }

        public string GUID { get; }

        public string Name { get; }

        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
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
        public BepInPlugin Metadata { get; set; }

        public BaseUnityPlugin Instance { get; set; }
    }

    public static class Paths
    {
        // The host points this at its run folder before loading plug-ins.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (meta == null)
            {
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute");
            }
            // The loader made the PluginInfo already when it listed the plug-in; else one of its own.
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
            {
                info = new PluginInfo();
            }
            info.Metadata = info.Metadata ?? meta;
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug,
    }

    // Lines look like BepInEx's console: "[Info   :Source] text".
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Writes the line at once through StandIn.Print, whereas the real ManualLogSource raises
        /// its LogEvent and leaves the writing to whatever log listeners BepInEx has registered.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            StandIn.Print("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }
    }
}
