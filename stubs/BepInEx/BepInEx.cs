// Stand-in for BepInEx 5: plugin attributes, BaseUnityPlugin, Paths, the chainloader (dependency
// order, ties by GUID compared case-insensitively with the invariant culture, every plugin a
// component of one manager GameObject), logging to the console as "[Level:Source] message", and
// the HarmonyX Harmony.PatchAll(Type) that BepInEx ships.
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type Type;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Stand-in loader: finds the [BepInPlugin] types in the given assemblies and awakes them
        /// as BepInEx 5 does, each after its dependencies, ties by GUID (invariant, ignoring case).
        /// </summary>
        public static void Load(params Assembly[] assemblies)
        {
            var found = new SortedDictionary<string, PluginInfo>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                // A second type with the same GUID replaces the first here, whereas the BepInEx 5
                // chainloader keeps only the highest version and skips the rest with a warning.
                found[meta.GUID] = new PluginInfo
                {
                    Metadata = meta, Type = type,
                    Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(),
                };
            }

            var order = new List<string>();
            var visited = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            void Visit(string guid)
            {
                if (!visited.Add(guid)) return;
                if (found.TryGetValue(guid, out var info))
                    foreach (var dep in info.Dependencies) Visit(dep.DependencyGUID);
                order.Add(guid);
            }
            foreach (var guid in found.Keys) Visit(guid);

            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            var log = Logger.CreateLogSource("BepInEx");
            foreach (var guid in order)
            {
                if (!found.TryGetValue(guid, out var info)) continue;
                var missing = info.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && !(PluginInfos.TryGetValue(d.DependencyGUID, out var dep) && dep.Instance != null));
                if (missing != null)
                {
                    log.LogError("Could not load [" + info.Metadata.Name + "] because it has a missing dependency: " + missing.DependencyGUID);
                    continue;
                }
                log.LogInfo("Loading [" + info.Metadata.Name + " " + info.Metadata.Version + "]");
                PluginInfos[guid] = info;
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type); }
                catch (Exception e) { log.LogError("Error loading [" + info.Metadata.Name + "]: " + e); }
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only four levels exist here; BepInEx 5 also has None, Fatal, Message and All.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        /// <summary>
        /// Level and source are not padded here; BepInEx 5 pads the level to seven characters and
        /// the source name to ten.
        /// </summary>
        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public interface ILogListener { void LogEvent(object sender, LogEventArgs eventArgs); }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener> { new ConsoleLogListener() };
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Emit(object sender, LogEventArgs e)
        {
            foreach (var l in Listeners.ToList()) l.LogEvent(sender, e);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Emit(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's PatchAll(Type), which BepInEx ships and Lib.Harmony lacks.</summary>
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
