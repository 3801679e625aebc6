// Stand-in for BepInEx (plug-in base class, plug-in attributes, paths, logging): just enough for a host to
// load the plug-in here; not BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>Folders BepInEx uses. Stand-in: a host may set ConfigPath before loading a plug-in.</summary>
    public static class Paths
    {
        static string _configPath;

        /// <summary>Defaults to &lt;current directory&gt;/BepInEx/config.</summary>
        public static string ConfigPath
        {
            get { return _configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
            set { _configPath = value; }
        }
    }

    /// <summary>
    /// Base of a plug-in. The constructor reads the class's [BepInPlugin] and makes the plug-in's
    /// log source (named after the plug-in) and its config file (&lt;ConfigPath&gt;/&lt;GUID&gt;.cfg).
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                       ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    /// <summary>
    /// A named log source. Each call writes "[Level  :Source] message" to the console and adds that
    /// same text to the static <see cref="Lines"/> list (stand-in only), so a host can read the log.
    /// </summary>
    public class ManualLogSource
    {
        /// <summary>Every line logged by any source in this process, in order (stand-in only).</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Set false to keep log lines off the console (stand-in only).</summary>
        public static bool WriteToConsole = true;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + LevelName(level).PadRight(7) + ":" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            if (WriteToConsole) Console.WriteLine(line);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }

        static string LevelName(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Error: return "Error";
                case LogLevel.Warning: return "Warning";
                case LogLevel.Info: return "Info";
                case LogLevel.Debug: return "Debug";
                default: return level.ToString();
            }
        }
    }
}
