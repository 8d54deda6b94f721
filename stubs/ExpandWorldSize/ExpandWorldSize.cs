// Stand-in for the expand_world_size plugin: its world radius and stretch in its own .cfg, the
// stretched terrain, and the minimap sizing that the DeepNorthShaderFix plugin calls and patches.
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ExpandWorldSize
{
    [BepInPlugin(GUID, "Expand World Size", "1.0.0")]
    public class EWS : BaseUnityPlugin
    {
        public const string GUID = "expand_world_size";
        internal static ConfigEntry<float> WorldRadius;
        internal static ConfigEntry<float> StretchWorld;
        private readonly Harmony _harmony = new(GUID);

        private void Awake()
        {
            WorldRadius = Config.Bind("1. General", "World radius", 10000f, new ConfigDescription("Radius of the world."));
            StretchWorld = Config.Bind("1. General", "Stretch world", 1f, new ConfigDescription("Stretches the terrain."));
            foreach (string method in new[] { "GetBiomeHeight", "GetBaseHeight" })
                _harmony.Patch(AccessTools.Method(typeof(WorldGenerator), method), prefix: new HarmonyMethod(typeof(EWS), nameof(Stretch)));
            // As the plugin does, the minimap is sized from its config before the world map is drawn.
            _harmony.Patch(AccessTools.Method(typeof(Minimap), nameof(Minimap.GenerateWorldMap)),
                prefix: new HarmonyMethod(typeof(EWS), nameof(BeforeGenerateWorldMap)));
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
            WorldRadius = null;
        }

        private static void BeforeGenerateWorldMap() => MapGeneration.ConfigReady();

        private static void Stretch(ref float wx, ref float wy)
        {
            wx /= StretchWorld.Value;
            wy /= StretchWorld.Value;
        }
    }

    public static class MapGeneration
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConfigReady() => EWS.WorldRadius != null;

        /// <summary>Resizes the map texture; explored pixels are scaled to the new size.</summary>
        public static void UpdateTextureSize(Minimap map, int size)
        {
            var explored = new bool[size * size];
            int old = map.m_textureSize;
            if (map.m_explored?.Length == old * old)
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                        explored[y * size + x] = map.m_explored[y * old / size * old + x * old / size];
            map.m_textureSize = size;
            map.m_explored = explored;
            UnityEngine.Object.Destroy(map.m_mapTexture);
            map.m_mapTexture = new Texture2D(size, size);
        }
    }

    public static class MinimapAwake
    {
        /// <summary>
        /// The vanilla map is 2048 pixels of 12 m for radius 10000; the texture grows with the radius,
        /// up to 8192 pixels, and the pixels with it beyond that. Returns whether anything changed.
        /// </summary>
        public static bool Refresh(Minimap map)
        {
            float radius = EWS.WorldRadius?.Value ?? 10000f;
            int size = Math.Min(8192, (int)Math.Round(2048 * radius / 10000f));
            float pixelSize = 24576f * radius / 10000f / size;
            if (map.m_textureSize == size && map.m_pixelSize == pixelSize) return false;
            if (map.m_textureSize != size) MapGeneration.UpdateTextureSize(map, size);
            map.m_pixelSize = pixelSize;
            return true;
        }
    }
}
