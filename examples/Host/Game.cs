using System;
using SoftReferenceableAssets;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The game's part: its shaders and materials at boot, then a world that loads with its scene,
    /// generator, minimap, terrain and soft-referenced assets.
    /// </summary>
    public sealed class Game
    {
        public static readonly int DepthProperty = Shader.PropertyToID("_depth");

        public Game(string streamingAssets)
        {
            Application.streamingAssetsPath = streamingAssets;
            ShaderBundles.WriteIfMissing(streamingAssets);
        }

        public void Boot()
        {
            foreach (var shader in ShaderBundles.Shaders) _ = new Shader(shader.Name, shader.Queue);
            var terrain = new Material(Shader.Find("Custom/Heightmap")) { name = "terrain", renderQueue = 2010 };
            terrain.SetFloatArray(DepthProperty, new[] { 0.25f, 0.5f, 1f });
            _ = new Material(Shader.Find("Custom/Vegetation")) { name = "Beech_leaf" };
            _ = new Material(Shader.Find("Custom/Water")) { name = "WaterSurface", renderQueue = 3010 };
        }

        /// <summary>Loads a world; saved exploration that vanilla refuses is logged as Unity logs exceptions.</summary>
        public Minimap LoadWorld(string name, byte[] savedExploration)
        {
            new ZNetScene().Awake();
            WorldGenerator.Initialize(new World(name));
            var minimap = new Minimap();
            minimap.Awake();
            try
            {
                minimap.SetMapData(savedExploration);
            }
            catch (Exception e)
            {
                Console.WriteLine("[Error  :Unity] " + e.Message);
            }

            minimap.GenerateWorldMap();
            var heightmap = new Heightmap { m_material = new Material(Shader.Find("Custom/Heightmap")) { name = "Heightmap (Instance)" } };
            heightmap.Initialize();
            LoadAsset(new Material(Shader.Find("Custom/Vegetation")) { name = "Pine_needles" }, LoadResult.Success);
            return minimap;
        }

        public static void LoadAsset(Material material, LoadResult result) =>
            new AssetLoader(r => Console.WriteLine($"[Info   :Game] {material.name} loaded: {r}")).InvokeCallbacks(result);

        /// <summary>Saved exploration as the game writes it: the version, then (compressed from version 7) the size and the explored flags.</summary>
        public static byte[] SavedExploration(int version, int size, Func<int, bool> explored)
        {
            var saved = new ZPackage();
            saved.Write(version);
            var data = version >= 7 ? new ZPackage() : saved;
            data.Write(size);
            for (int i = 0; i < size * size; i++) data.Write(explored(i));
            if (version >= 7) saved.WriteCompressed(data);
            return saved.GetArray();
        }
    }
}
