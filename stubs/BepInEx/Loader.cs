// Stand-in for the BepInEx loader (not the loader itself): plug-in attribute and base class, the
// chainloader that puts plug-ins into the game, and the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        // The host names the config folder.
        public static string ConfigPath = ".";
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(meta.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject;

        // Puts every plug-in class of the assembly onto the kept manager object, so each wakes.
        public static void LoadPlugins(string assemblyPath)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (Type t in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                var info = new PluginInfo();
                PluginInfos[meta.GUID] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(t);
            }
        }
    }
}

namespace BepInEx.Logging
{
    // Writes each line to standard output with its level and source.
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogDebug(object data) { Write("Debug", data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }

        private void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
    }
}
