// Stand-in for the BepInEx 5 loader's plug-in side: BepInPlugin, BaseUnityPlugin, PluginInfo,
// Paths and the Chainloader, with one call that loads a plug-in type as the loader does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                       ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Host call: where the BepInEx folder (config/, plugins/) lives.</summary>
        public static void SetRoot(string bepInExRoot) => BepInExRootPath = Path.GetFullPath(bepInExRoot);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static GameObject _manager;

        /// <summary>Loads one plug-in type as the loader does: records its PluginInfo, then adds it
        /// to the loader's surviving manager object, which runs its Awake.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var meta = pluginType.GetCustomAttribute<BepInPlugin>()
                       ?? throw new ArgumentException(pluginType.Name + " has no BepInPlugin attribute.");
            if (PluginInfos.ContainsKey(meta.GUID))
                throw new InvalidOperationException("Skipping " + meta.GUID + ": a plug-in with this GUID is already loaded.");
            var info = new PluginInfo { Metadata = meta };
            PluginInfos[meta.GUID] = info;
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            info.Instance = (BaseUnityPlugin)_manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: removes this instance's patches.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
