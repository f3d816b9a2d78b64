// Stand-in for BepInEx's plugin loading: the plugin attributes, BaseUnityPlugin (its Config,
// Logger and Info) and a chainloader that loads plugin types in dependency order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// This stub has no minimum-version argument, so dependencies match on GUID alone.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public Type Type { get; internal set; }
    }

    /// <summary>Where the loader keeps its files; the host points it at its own folder.</summary>
    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // A type without BepInPlugin fails here with a NullReferenceException, where BepInEx
            // throws an InvalidOperationException naming the type.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : Chainloader.Describe(GetType());
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            // saveOnInit is true here, so a plugin with no .cfg gets one written at once. BepInEx
            // passes false.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        static GameObject _manager;

        internal static PluginInfo Describe(Type t) => new PluginInfo
        {
            Type = t,
            Metadata = t.GetCustomAttribute<BepInPlugin>(),
            Dependencies = t.GetCustomAttributes<BepInDependency>().ToList(),
            Location = t.Assembly.Location,
        };

        /// <summary>Loads the plugin types: each after the plugins it depends on, none whose hard dependency is missing.</summary>
        public static void Load(IEnumerable<Type> types)
        {
            var infos = types.Where(t => t.GetCustomAttribute<BepInPlugin>() != null).Select(Describe)
                .ToDictionary(i => i.Metadata.GUID);
            var order = new List<PluginInfo>();
            var seen = new HashSet<string>();
            void Visit(PluginInfo i)
            {
                if (!seen.Add(i.Metadata.GUID)) return;
                foreach (var d in i.Dependencies)
                    if (infos.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                order.Add(i);
            }
            foreach (var i in infos.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Visit(i);

            if (_manager == null) _manager = new GameObject("BepInEx_Manager");
            foreach (var i in order)
            {
                var missing = i.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError($"{i.Metadata.Name} needs {missing.DependencyGUID}, which is not loaded; skipped");
                    continue;
                }
                PluginInfos[i.Metadata.GUID] = i;
                Log.LogInfo($"Loading [{i.Metadata.Name} {i.Metadata.Version}]");
                _manager.AddComponent(i.Type);
            }
        }

        /// <summary>Forgets the loaded plugins (a new game start).</summary>
        public static void Reset() { PluginInfos.Clear(); _manager = null; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        /// <summary>
        /// Entries go straight to the console, whereas BepInEx hands them to its registered log
        /// listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName,10}] {data}");
    }
}
