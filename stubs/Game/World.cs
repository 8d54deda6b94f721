// Stand-in for the game's world generation, terrain, scene and asset loading: plain code that the
// plugin's patches can attach to. Methods that are patched are kept from inlining.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class World
{
    public World(string name, bool menu = false)
    {
        m_name = name;
        m_menu = menu;
    }

    public string m_name;
    public bool m_menu;
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize(World world) => instance = new WorldGenerator { m_world = world };

    /// <summary>
    /// 0 inside the Deep North edge, rising to 1 past it: the edge is a circle of radius 12000 about a
    /// point 4000 north of the centre.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float DeepNorthWaveFade(float wx, float wy)
    {
        float north = wy - 4000f;
        float distance = MathF.Sqrt(wx * wx + north * north);
        return Math.Clamp((distance - 12000f) / 500f, 0f, 1f);
    }

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (wy > 0f && DeepNorthWaveFade(wx, wy) > 0f) return Heightmap.Biome.DeepNorth;
        if (GetBaseHeight(wx, wy, false) < oceanLevel) return Heightmap.Biome.Ocean;
        float distance = MathF.Sqrt(wx * wx + wy * wy);
        return distance < 2000f ? Heightmap.Biome.Meadows
            : distance < 5000f ? Heightmap.Biome.BlackForest
            : distance < 8000f ? Heightmap.Biome.Plains
            : Heightmap.Biome.Mountain;
    }

    /// <summary>North of the edge the terrain fades towards the flat Deep North plateau.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shapeOnly = false)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        float height = GetBaseHeight(wx, wy, false) * 200f;
        if (biome != Heightmap.Biome.DeepNorth) return height;
        float fade = DeepNorthWaveFade(wx, wy);
        return height * (1f - fade) + 40f * fade;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBaseHeight(float wx, float wy, bool menuTerrain) =>
        menuTerrain ? 0.3f : 0.3f + 0.2f * MathF.Sin(wx * 0.0007f) * MathF.Cos(wy * 0.0009f);
}

public class Heightmap
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    public Material m_material;
    public Material m_renderMaterial;

    /// <summary>The terrain renders with the material it is given.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() => m_renderMaterial = m_material;
}

public class ZNetScene
{
    public static ZNetScene instance;

    /// <summary>The scene's prefabs bring their own materials.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        _ = new Material(Shader.Find("Custom/Piece")) { name = "wood_wall" };
        _ = new Material(Shader.Find("Custom/StaticRock")) { name = "rock_cliff" };
    }
}

namespace SoftReferenceableAssets
{
    public enum LoadResult
    {
        Success,
        Failure,
    }

    /// <summary>Loads an asset and tells those waiting for it how the load went.</summary>
    public class AssetLoader
    {
        private readonly Action<LoadResult> _callbacks;

        public AssetLoader(Action<LoadResult> callbacks) => _callbacks = callbacks;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeCallbacks(LoadResult result) => _callbacks(result);
    }
}
