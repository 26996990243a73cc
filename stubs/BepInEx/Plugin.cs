// Replacement of BepInEx's plug-in loading (BepInEx cannot be had from a registry here): the attributes a
// plug-in declares, the base class that gives it Info, Config and Logger, the folders in Paths, and the
// chain-loader that loads a plug-in from its DLL and adds it to a new GameObject, so that its Awake runs.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The path of the plug-in's DLL.</summary>
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The folder that holds the plug-ins' .cfg files; a host sets it before loading.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).First();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        /// <summary>Loads each class marked [BepInPlugin] from the DLL, each on a GameObject of its own.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string dllPath)
        {
            var loaded = new List<BaseUnityPlugin>();
            var assembly = Assembly.LoadFrom(dllPath);
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false)))
            {
                var meta = (BepInPlugin)type.GetCustomAttributes(typeof(BepInPlugin), false).First();
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = dllPath };
                var holder = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                loaded.Add((BaseUnityPlugin)holder.AddComponent(type));
            }
            return loaded;
        }
    }
}
