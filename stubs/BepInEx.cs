// Stand-in for BepInEx, the plugin loader: the plugin base with its location and console logger, and the
// two attributes.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public sealed class PluginInfo
    {
        /// <summary>
        /// Where the loader found each plugin type's dll; a type not listed lies beside its
        /// assembly.
        /// </summary>
        public static readonly Dictionary<Type, string> Locations = new Dictionary<Type, string>();
        public string Location { get; internal set; }
    }

    public sealed class ManualLogSource
    {
        readonly string source;
        internal ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + source + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + source + "] " + data);
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            Info = new PluginInfo { Location = PluginInfo.Locations.TryGetValue(GetType(), out var location) ? location : GetType().Assembly.Location };
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string Name;
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }
}
