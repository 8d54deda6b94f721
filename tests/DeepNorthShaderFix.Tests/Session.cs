using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using caldebex.DeepNorthShaderFix;
using ExpandWorldSize;
using Host;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeepNorthShaderFix.Tests
{
    /// <summary>
    /// The game with both plugins loaded by the host, as the README's start runs it, in a folder of its
    /// own. The engine and the plugin are static, so tests run one at a time and each session ends
    /// with the radius back at 10000 and applied.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly string Root;
        public readonly Game Game;
        public readonly PluginHost Host;
        public readonly List<string> Log = new();
        private readonly bool _ownRoot;

        public Session(float radius = 10000f, string root = null, bool start = true)
        {
            _ownRoot = root == null;
            Root = root ?? Path.Combine(Path.GetTempPath(), "dnsf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            if (radius != 10000f) File.WriteAllText(ConfigPath, $"[1 - General]\nWorld radius = {radius}\n");
            ManualLogSource.LineWritten += OnLine;
            Game = new Game(Path.Combine(Root, "StreamingAssets"));
            Game.Boot();
            Host = new PluginHost(Root);
            if (start) Start();
        }

        public string ConfigPath => Path.Combine(Root, "config", DeepNorthShaderFixPlugin.ModGUID + ".cfg");
        public string CacheFolder => Path.Combine(Root, "cache", "DeepNorthShaderFix");
        public string BundlesFolder => Path.Combine(Root, "StreamingAssets", "SoftRef", "Bundles");
        public IEnumerable<string> Errors => Log.Where(line => line.StartsWith("[Error"));

        /// <summary>True once no build runs and the requested radius is the applied one.</summary>
        public bool Settled => !(bool)Field("_busy") && (float)Field("_requestedRadius") == (float)Field("_appliedRadius");

        public static Material[] Materials => Resources.FindObjectsOfTypeAll<Material>();

        public static bool AllPatched() => Materials.All(m => m.shader.SourceFile != null);
        public static bool AllVanilla() => Materials.All(m => m.shader.SourceFile == null);

        /// <summary>Sets World radius in a .cfg as a player edits it.</summary>
        public static void Edit(string configPath, float radius) =>
            File.WriteAllText(configPath, Regex.Replace(File.ReadAllText(configPath), "World radius = .*", "World radius = " + radius));

        public void Start() => Host.Load(typeof(EWS), typeof(DeepNorthShaderFixPlugin));

        /// <summary>Runs frames until the plugin has applied its radius.</summary>
        public void Settle() => Assert.True(Host.RunUntil(() => Settled), "the radius was not applied in time");

        public void Dispose()
        {
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Direct3D11;
            ZNet.instance?.Shutdown();
            if (DeepNorthShaderFixPlugin.WorldRadius != null && Host.Plugins.Count > 0)
            {
                DeepNorthShaderFixPlugin.WorldRadius.Value = 10000f;
                Settle();
            }

            Host.Dispose();
            ManualLogSource.LineWritten -= OnLine;
            Minimap.instance = null;
            WorldGenerator.instance = null;
            if (_ownRoot) Directory.Delete(Root, true);
        }

        private static object Field(string name) =>
            typeof(PoleShaders).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

        private void OnLine(string line)
        {
            lock (Log) Log.Add(line);
        }
    }
}
