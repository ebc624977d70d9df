/*
 * Stand-in for the BepInEx mod loader's plug-in surface (not the loader): the attributes a plug-in
 * carries, and a BaseUnityPlugin whose Logger writes through Unity's Debug log. The example host
 * creates the plug-in the way the loader would.
 */
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID;
        public BepInDependency(string guid) => DependencyGUID = guid;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName;
        public BepInProcess(string processName) => ProcessName = processName;
    }

    public class PluginInfo
    {
        public string Location;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(plugin?.Name ?? GetType().Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Debug.Log($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Debug.LogWarning($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Debug.LogError($"[Error  :{SourceName}] {data}");
    }
}


namespace HarmonyLib
{
    /// <summary>The loader ships HarmonyX, whose Harmony instances can remove their own patches.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
