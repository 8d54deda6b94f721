// Stand-in for BepInEx: the plugin base class, its attributes, the folders and the main-thread
// helper. The host program (examples/Host) does the chainloader's part.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Like BepInEx, the config file is named after the GUID and the log source after the name.</summary>
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>Set by the host: the BepInEx folder that holds config/ and cache/.</summary>
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }

    public static class ThreadingHelper
    {
        private static readonly MainThreadQueue Queue = new();

        /// <summary>Calls made from other threads wait here until the host's next frame runs them.</summary>
        public static ISynchronizeInvoke SynchronizingObject => Queue;

        /// <summary>Run by the host once a frame on the main thread.</summary>
        public static void RunQueuedCalls() => Queue.RunAll();

        private sealed class MainThreadQueue : ISynchronizeInvoke
        {
            private readonly ConcurrentQueue<Action> _calls = new();
            private Thread _mainThread;

            public bool InvokeRequired => Thread.CurrentThread != _mainThread;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                _calls.Enqueue(() => method.DynamicInvoke(args));
                return null;
            }

            public object EndInvoke(IAsyncResult result) => throw new NotSupportedException();

            public object Invoke(Delegate method, object[] args) => throw new NotSupportedException();

            public void RunAll()
            {
                _mainThread = Thread.CurrentThread;
                while (_calls.TryDequeue(out var call)) call();
            }
        }
    }
}
