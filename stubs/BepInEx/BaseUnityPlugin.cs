// Plain stand-in for BepInEx's BaseUnityPlugin and its plug-in attributes.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Base of a plug-in: gives it a logger named after the plug-in and a config file.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile();
            // The loader lists a plug-in as soon as it creates it, keyed by its GUID.
            PluginInfo info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Chainloader.PluginInfos[metadata.GUID] = info;
            if (Paths.PluginPath == null)
                Paths.PluginPath = Path.GetDirectoryName(info.Location);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    /// <summary>A loaded plug-in: its attribute, its component and the file of its assembly.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-in's assembly; set by the first plug-in created, or by the host.</summary>
        public static string PluginPath { get; set; }
    }
}
