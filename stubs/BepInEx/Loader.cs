// Stand-in for the BepInEx mod loader: plug-in attributes, the plug-in base class, and the chain
// loader that finds [BepInPlugin] classes and loads them in dependency order onto a GameObject.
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
        /// <summary>
        /// A version string that cannot be parsed throws here; BepInEx's attribute catches this and
        /// leaves Version null.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; MinimumVersion = new Version(0, 0); }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { MinimumVersion = new Version(MinimumDependencyVersion); }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        // host's part: where the loader writes the plug-ins' config files.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            // A plug-in class without the attribute fails here with a NullReferenceException,
            // whereas BepInEx throws an InvalidOperationException that names the class.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // host's part: load every [BepInPlugin] class of these assemblies in GUID order, ignoring
        // case, each after its dependencies; a plug-in missing a hard dependency is skipped.
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            if (!Logging.Logger.Listeners.OfType<ConsoleLogListener>().Any()) Logging.Logger.Listeners.Add(new ConsoleLogListener());
            if (!ManagerObject) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            List<Type> plugins = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .OrderBy(t => t.GetCustomAttribute<BepInPlugin>().GUID, StringComparer.OrdinalIgnoreCase).ToList();
            Log.LogInfo($"{plugins.Count} plugins to load");
            var visiting = new HashSet<string>();
            foreach (Type type in plugins) Load(type, plugins, visiting);
            Log.LogInfo("Chainloader startup complete");
        }

        private static void Load(Type type, List<Type> plugins, HashSet<string> visiting)
        {
            var plugin = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Dependencies = type.GetCustomAttributes<BepInDependency>().ToList(), Location = type.Assembly.Location };
            string guid = plugin.Metadata.GUID;
            if (PluginInfos.ContainsKey(guid) || !visiting.Add(guid)) return;
            foreach (BepInDependency dependency in plugin.Dependencies)
            {
                Type needed = plugins.FirstOrDefault(t => t.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID);
                if (needed != null) Load(needed, plugins, visiting);
                bool hard = (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                if (hard && (!PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo loaded) || loaded.Metadata.Version < dependency.MinimumVersion))
                {
                    Log.LogError($"Could not load [{plugin.Metadata.Name} {plugin.Metadata.Version}] because it has missing dependencies: {dependency.DependencyGUID} ({dependency.MinimumVersion} or newer)");
                    return;
                }
            }
            Log.LogInfo($"Loading [{plugin.Metadata.Name} {plugin.Metadata.Version}]");
            PluginInfos[guid] = plugin;
            try { plugin.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type); }
            catch (Exception e) { PluginInfos.Remove(guid); Log.LogError($"Error loading [{plugin.Metadata.Name}]: {e}"); }
        }
    }
}
