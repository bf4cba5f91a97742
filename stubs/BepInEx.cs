// Stand-in for the BepInEx mod loader's API: the plug-in attribute, the plug-in base class and its
// log source. Nothing is loaded by it; the host (example/, tests/) creates and starts the plug-in.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);

        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
