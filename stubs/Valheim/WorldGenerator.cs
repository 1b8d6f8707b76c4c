// Plain stand-in for Valheim's WorldGenerator: biomes and heights of a small world by a plain rule.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BiomeSector
{
    public readonly string m_name;
    public readonly Heightmap.Biome m_biome;

    public BiomeSector(string name, Heightmap.Biome biome)
    {
        m_name = name ?? biome.ToString();
        m_biome = biome;
    }
}

/// <summary>
/// The world: Deep North where z &gt; 1000, Ashlands where z &lt; -1000, ocean beyond 1500 m from the
/// origin, Meadows within 150 m, and between them six 60° sectors (from +x towards +z):
/// Black Forest, Swamp, Mountain, Plains, Mistlands, Meadows. Water level is 30.
/// </summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public const float WaterLevel = 30f;
    private readonly int m_seed;
    private readonly float m_offsetX;
    private readonly float m_offsetZ;

    public WorldGenerator(int seed)
    {
        instance = this;
        m_seed = seed;
        System.Random random = new System.Random(seed);
        m_offsetX = random.Next(1000, 10000);
        m_offsetZ = random.Next(1000, 10000);
    }

    public int GetSeed() => m_seed;

    public static bool IsDeepnorth(float x, float y) => y > 1000f;

    public static bool IsAshlands(float x, float y) => y < -1000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        if (IsDeepnorth(wx, wy)) return Heightmap.Biome.DeepNorth;
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        float distance = Mathf.Sqrt(wx * wx + wy * wy);
        if (distance > 1500f || waterAlwaysOcean && GetHeight(wx, wy) < WaterLevel) return Heightmap.Biome.Ocean;
        if (distance < 150f) return Heightmap.Biome.Meadows;
        float angle = Mathf.Atan2(wy, wx) * Mathf.Rad2Deg;
        if (angle < 0f) angle += 360f;
        switch ((int)(angle / 60f) % 6)
        {
            case 0: return Heightmap.Biome.BlackForest;
            case 1: return Heightmap.Biome.Swamp;
            case 2: return Heightmap.Biome.Mountain;
            case 3: return Heightmap.Biome.Plains;
            case 4: return Heightmap.Biome.Mistlands;
            default: return Heightmap.Biome.Meadows;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BiomeSector GetBiomeSector(Vector3 point, bool includeSubBiomes = false) => new BiomeSector(null, GetBiome(point));

    /// <summary>Smooth hills between 32 and 40, sinking below the water far out at sea.</summary>
    public float GetHeight(float wx, float wy)
    {
        float height = 32f + 6f * Mathf.PerlinNoise((wx + m_offsetX) * 0.005f, (wy + m_offsetZ) * 0.005f)
                           + 2f * Mathf.PerlinNoise((wx + m_offsetX) * 0.03f, (wy + m_offsetZ) * 0.03f);
        if (!IsDeepnorth(wx, wy) && !IsAshlands(wx, wy))
            height -= 12f * Mathf.Clamp01((Mathf.Sqrt(wx * wx + wy * wy) - 1450f) / 100f);
        return height;
    }

    /// <summary>
    /// Height of the point as the given biome would have it, with the biome's paint mask colour:
    /// Deep North paints snow (green 0.25..0.48, alpha the snow depth 0..1), Ashlands paints lava
    /// in alpha, the others paint nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shouldMaskWithVanilla = false)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        if (biome == Heightmap.Biome.DeepNorth)
        {
            float snow = Mathf.PerlinNoise((wx + m_offsetX) * 0.09f, (wy + m_offsetZ) * 0.09f);
            float depth = Mathf.PerlinNoise((wx + m_offsetZ) * 0.05f, (wy + m_offsetX) * 0.05f);
            mask = new Color(0f, Mathf.Lerp(0.25f, 0.48f, snow), 0f, Mathf.Clamp01(depth));
        }
        else if (biome == Heightmap.Biome.AshLands)
        {
            float lava = Mathf.PerlinNoise((wx + m_offsetX) * 0.04f, (wy + m_offsetZ) * 0.04f);
            mask.a = Mathf.Clamp01((lava - 0.6f) * 4f);
        }
        return GetHeight(wx, wy);
    }
}
