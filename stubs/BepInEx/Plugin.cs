// Stands in for BepInEx 5's plug-in side: BaseUnityPlugin (Logger, Config, Info), the BepInPlugin and
// BepInDependency attributes, PluginInfo and Paths. The game host sets the paths and creates the plug-ins.
using System;
using System.IO;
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

    /// <summary>
    /// Carries only the metadata, location and instance, while BepInEx's PluginInfo also lists the
    /// plug-in's dependencies, processes and incompatibilities.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        /// <summary>
        /// Starts as the working directory in this stub and changes only through SetGameRoot; in
        /// BepInEx it is the folder of the game's executable.
        /// </summary>
        public static string GameRootPath { get; private set; } = Environment.CurrentDirectory;
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        /// <summary>Set by the game host before any plug-in is created.</summary>
        public static void SetGameRoot(string root) { GameRootPath = Path.GetFullPath(root); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException("missing BepInPlugin on " + GetType().FullName);
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, Instance = this };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}
