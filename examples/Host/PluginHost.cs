using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The parts of BepInEx and Unity that run the plugins: loading them as components in dependency
    /// order, then frames that run Update, the coroutines and the calls queued for the main thread.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly ManualLogSource Log = new("BepInEx");
        private readonly List<BaseUnityPlugin> _plugins = new();

        public PluginHost(string root) => Paths.BepInExRootPath = root;

        public IReadOnlyList<BaseUnityPlugin> Plugins => _plugins;

        /// <summary>Loads each plugin whose hard dependencies are loaded already; Awake runs as it is added.</summary>
        public void Load(params Type[] pluginTypes)
        {
            foreach (var type in pluginTypes)
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                    .Select(d => d.DependencyGUID)
                    .Where(guid => _plugins.All(p => p.GetType().GetCustomAttribute<BepInPlugin>().GUID != guid))
                    .ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{info.Name} {info.Version}]: missing dependency {string.Join(", ", missing)}");
                    continue;
                }

                Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                _plugins.Add(plugin);
                Call(plugin, "Awake");
            }
        }

        public void RunFrame()
        {
            Time.unscaledTime = Time.realtimeSinceStartup;
            ThreadingHelper.RunQueuedCalls();
            // The game's network delivers what it received since the last frame.
            ZNet.instance?.Update();
            foreach (var plugin in _plugins.ToArray()) Call(plugin, "Update");
            foreach (var plugin in _plugins.ToArray()) plugin.StepCoroutines();
            Thread.Sleep(10);
        }

        /// <summary>Runs frames until the condition holds; false when the time is up first.</summary>
        public bool RunUntil(Func<bool> condition, double seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                RunFrame();
            }

            return true;
        }

        public void RunFor(double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds) RunFrame();
        }

        /// <summary>The player quits: OnDestroy runs on each plugin, newest first, then every object goes.</summary>
        public void Dispose()
        {
            for (int i = _plugins.Count - 1; i >= 0; i--) Call(_plugins[i], "OnDestroy");
            _plugins.Clear();
            UnityEngine.Object.DestroyAll();
        }

        private static void Call(MonoBehaviour component, string message) =>
            component.GetType().GetMethod(message, Instance, Type.EmptyTypes)?.Invoke(component, null);
    }
}
