// Stand-in for the BepInEx mod loader (IL2CPP edition), which cannot run here. It holds only what
// the plug-in and the example call: the plug-in attributes, BasePlugin with its log, and a log
// source that writes one line per message to standard output. It loads nothing by itself: the
// example plays the loader's part.
using System;
using System.Reflection;

namespace BepInEx
{
    /// <summary>Names a plug-in: its guid, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            Guid = guid;
            Name = name;
            Version = version;
        }

        public string Guid { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Names a plug-in this one needs, with the lowest version it accepts.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid, string minimumVersion)
        {
            Guid = guid;
            MinimumVersion = minimumVersion;
        }

        public string Guid { get; }
        public string MinimumVersion { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log source: each message is one line of level, source and text.</summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data) =>
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>The base of an IL2CPP plug-in: the loader creates it and calls Load once.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin? info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new Logging.ManualLogSource(info?.Name ?? GetType().Name);
        }

        public Logging.ManualLogSource Log { get; }

        public abstract void Load();
    }
}
