// Plain stand-in for Valheim's terrain: Heightmap chunks, TerrainComp paint overrides, TerrainOp and TerrainModifier.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Models terrain chunks and their paint edits. Each enabled Heightmap joins a shared static list,
/// and lookups scan that list by each chunk's square footprint. Generate samples heights and base
/// paint per vertex from the world generator. Poke only marks a chunk dirty, so Update rebuilds the
/// paint mask and mesh on a later frame. A TerrainOp, when it wakes, hands its settings to its
/// zone's TerrainComp. The TerrainComp keeps per-vertex paint overrides and pokes its heightmap,
/// and the rebuild lays those overrides over the base paint.
/// </summary>
public interface IMonoUpdater
{
}

/// <summary>
/// One 64 m terrain chunk centred on its transform: (m_width + 1)² vertices m_scale apart, heights from
/// the WorldGenerator, a paint mask texture of the same size and a render mesh with biome vertex colours.
/// </summary>
public class Heightmap : MonoBehaviour, IMonoUpdater
{
    [Flags]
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
        Mistlands = 512
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3
    }

    public enum GroundMaterial
    {
        Default,
        Dirt,
        Cultivated,
        Paved,
        Snow
    }

    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public int m_width = 32;
    public float m_scale = 2f;
    /// <summary>
    /// This stub always returns false here, whereas the game's heightmap reports whether the chunk
    /// is a distant level-of-detail one.
    /// </summary>
    public bool IsDistantLod => false;

    private float[] m_heights;
    private Color[] m_basePaint;
    private Texture2D m_paintMask;
    private Mesh m_renderMesh;
    private Material m_materialInstance;
    private bool m_dirty;
    private int m_pokedFrame;

    private void OnEnable()
    {
        if (!Instances.Contains(this)) Instances.Add(this);
    }

    private void OnDisable() => Instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => Instances.Remove(this);

    /// <summary>Builds heights, base paint, material and mesh from the world generator.</summary>
    internal void Generate()
    {
        int size = m_width + 1;
        m_heights = new float[size * size];
        m_basePaint = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                Vector3 p = VertexMaskToWorld(x, y);
                int i = y * size + x;
                Biome biome = WorldGenerator.instance.GetBiome(p.x, p.z);
                m_heights[i] = WorldGenerator.instance.GetBiomeHeight(biome, p.x, p.z, out m_basePaint[i]) - transform.position.y;
            }
        }
        m_paintMask = new Texture2D(size, size) { name = "_PaintMask" };
        m_renderMesh = new Mesh { name = "___Heightmap" };
        m_materialInstance = new Material(Shader.Find("Custom/Heightmap")) { name = "Heightmap (Instance)" };
        m_materialInstance.SetTexture("_ClearedMaskTex", m_paintMask);
        GetComponent<MeshFilter>().sharedMesh = m_renderMesh;
        GetComponent<MeshRenderer>().sharedMaterial = m_materialInstance;
        Rebuild();
    }

    private void Rebuild()
    {
        m_paintMask.SetPixels(m_basePaint);
        ApplyModifiers();
        RebuildRenderMesh();
    }

    private void Update()
    {
        if (!m_dirty || Time.frameCount <= m_pokedFrame) return;
        m_dirty = false;
        Rebuild();
    }

    /// <summary>Schedules a rebuild (ApplyModifiers, then RebuildRenderMesh) in the next frame.</summary>
    public void Poke(int context, bool delayed)
    {
        m_dirty = true;
        m_pokedFrame = Time.frameCount;
    }

    /// <summary>Lays the TerrainComp's paint overrides over the paint mask.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyModifiers()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null)
        {
            Color[] pixels = m_paintMask.GetPixels();
            comp.ApplyPaint(pixels);
            m_paintMask.SetPixels(pixels);
        }
        m_paintMask.Apply();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RebuildRenderMesh()
    {
        int size = m_width + 1;
        Vector3[] vertices = new Vector3[size * size];
        Color32[] colors = new Color32[size * size];
        List<Vector3> uvs = new List<Vector3>(size * size);
        int[] triangles = new int[m_width * m_width * 6];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                int i = y * size + x;
                Vector3 world = VertexMaskToWorld(x, y);
                vertices[i] = world - transform.position + new Vector3(0f, m_heights[i], 0f);
                colors[i] = GetBiomeColor(WorldGenerator.instance.GetBiome(world.x, world.z));
                uvs.Add(new Vector3((float)x / m_width, (float)y / m_width, 0f));
            }
        }
        int t = 0;
        for (int y = 0; y < m_width; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                int i = y * size + x;
                triangles[t++] = i; triangles[t++] = i + size; triangles[t++] = i + 1;
                triangles[t++] = i + 1; triangles[t++] = i + size; triangles[t++] = i + size + 1;
            }
        }
        m_renderMesh.Clear();
        m_renderMesh.vertices = vertices;
        m_renderMesh.colors32 = colors;
        m_renderMesh.SetUVs(0, uvs);
        m_renderMesh.triangles = triangles;
        m_renderMesh.RecalculateNormals();
        m_renderMesh.RecalculateBounds();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) =>
        WorldGenerator.instance.GetBiome(point.x, point.z, oceanLevel, waterAlwaysOcean);

    /// <summary>Whether the biome covers a corner or the centre of this chunk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveBiome(Biome biome)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        foreach (Vector3 p in new[] { c, c + new Vector3(-half, 0, -half), c + new Vector3(half, 0, -half), c + new Vector3(-half, 0, half), c + new Vector3(half, 0, half) })
            if ((WorldGenerator.instance.GetBiome(p.x, p.z) & biome) != 0) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsLava(Vector3 worldPos, float lavaValue = 0.6f) => GetLava(worldPos) > lavaValue;

    /// <summary>Lava amount: the paint mask's alpha on Ashlands ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLava(Vector3 worldPos) =>
        WorldGenerator.instance.GetBiome(worldPos.x, worldPos.z) == Biome.AshLands ? GetPaintMask(worldPos).a : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeightOffset(Vector3 worldPos) => 0f;

    public GroundMaterial GetGroundMaterial(Vector3 normal, Vector3 point, float lavaThreshold = 0.6f)
    {
        Color paint = GetPaintMask(point);
        bool cold = (GetBiome(point) & (Biome.Mountain | Biome.DeepNorth)) != 0;
        if (paint.r > 0.5f) return GroundMaterial.Dirt;
        if (paint.b > 0.5f) return GroundMaterial.Paved;
        if (paint.g > 0.5f && !cold) return GroundMaterial.Cultivated;
        return cold ? GroundMaterial.Snow : GroundMaterial.Default;
    }

    public Texture2D GetPaintMask() => m_paintMask;

    public Color GetPaintMask(Vector3 worldPos)
    {
        WorldToVertexMask(worldPos, out int x, out int y);
        return GetPaintMask(x, y);
    }

    public Color GetPaintMask(int x, int y)
    {
        x = Mathf.Clamp(x, 0, m_width);
        y = Mathf.Clamp(y, 0, m_width);
        return m_paintMask.GetPixel(x, y);
    }

    internal Color GetBasePaint(int index) => m_basePaint[index];

    public Vector3 VertexMaskToWorld(int x, int y)
    {
        float half = m_width / 2;
        return transform.position + new Vector3((x - half) * m_scale, 0f, (y - half) * m_scale);
    }

    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        float half = m_width / 2;
        x = Mathf.RoundToInt((worldPos.x - transform.position.x) / m_scale + half);
        y = Mathf.RoundToInt((worldPos.z - transform.position.z) / m_scale + half);
    }

    /// <summary>Height of a vertex above the chunk's transform.</summary>
    public float GetHeight(int x, int y) => m_heights[Mathf.Clamp(y, 0, m_width) * (m_width + 1) + Mathf.Clamp(x, 0, m_width)];

    /// <summary>Bilinear ground height in world space.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        float half = m_width / 2;
        float fx = (worldPos.x - transform.position.x) / m_scale + half;
        float fy = (worldPos.z - transform.position.z) / m_scale + half;
        height = 0f;
        if (m_heights == null || fx < 0f || fy < 0f || fx > m_width || fy > m_width) return false;
        int x = Mathf.Min((int)fx, m_width - 1);
        int y = Mathf.Min((int)fy, m_width - 1);
        float tx = fx - x, ty = fy - y;
        float bottom = Mathf.Lerp(GetHeight(x, y), GetHeight(x + 1, y), tx);
        float top = Mathf.Lerp(GetHeight(x, y + 1), GetHeight(x + 1, y + 1), tx);
        height = transform.position.y + Mathf.Lerp(bottom, top, ty);
        return true;
    }

    public bool GetWorldNormal(Vector3 worldPos, out Vector3 normal)
    {
        normal = Vector3.up;
        if (!GetHeight(worldPos + new Vector3(-1f, 0, 0), out float left) || !GetHeight(worldPos + new Vector3(1f, 0, 0), out float right) ||
            !GetHeight(worldPos + new Vector3(0, 0, -1f), out float back) || !GetHeight(worldPos + new Vector3(0, 0, 1f), out float front))
            return false;
        normal = new Vector3(left - right, 2f, back - front).normalized;
        return true;
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap hmap = FindHeightmap(worldPos);
        if (hmap != null && hmap.GetWorldHeight(worldPos, out height)) return true;
        height = 0f;
        return false;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (IMonoUpdater updater in Instances)
        {
            Heightmap hmap = (Heightmap)updater;
            float half = hmap.m_width * hmap.m_scale * 0.5f;
            Vector3 c = hmap.transform.position;
            if (point.x >= c.x - half && point.x <= c.x + half && point.z >= c.z - half && point.z <= c.z + half) return hmap;
        }
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (IMonoUpdater updater in Instances)
        {
            Heightmap hmap = (Heightmap)updater;
            float half = hmap.m_width * hmap.m_scale * 0.5f;
            Vector3 c = hmap.transform.position;
            if (Mathf.Abs(point.x - c.x) <= half + radius && Mathf.Abs(point.z - c.z) <= half + radius) heightmaps.Add(hmap);
        }
    }

    /// <summary>The vertex colour that marks a biome on the render mesh.</summary>
    public static Color GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Swamp: return new Color(1f, 0f, 0f, 0f);
            case Biome.Mountain: return new Color(0f, 1f, 0f, 0f);
            case Biome.BlackForest: return new Color(0f, 0f, 1f, 0f);
            case Biome.Plains: return new Color(0f, 0f, 0f, 1f);
            case Biome.AshLands: return new Color(1f, 0f, 0f, 1f);
            case Biome.DeepNorth: return new Color(0f, 1f, 0f, 1f);
            case Biome.Mistlands: return new Color(0f, 0f, 1f, 1f);
            case Biome.Ocean: return new Color(1f, 1f, 1f, 0f);
            default: return new Color(0f, 0f, 0f, 0f);
        }
    }
}

/// <summary>The terrain modifications of one zone: paint overrides per heightmap vertex.</summary>
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private ZNetView m_nview;
    private Heightmap m_hmap;
    private Color[] m_paintMask;
    private bool[] m_modifiedPaint;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Per-frame hook; the stand-in has no network data to sync.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        foreach (TerrainComp comp in s_instances)
            if (comp != null && ZoneSystem.GetZone(comp.transform.position) == zone) return comp;
        return null;
    }

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    private Heightmap GetHeightmap()
    {
        if (m_hmap == null) m_hmap = Heightmap.FindHeightmap(transform.position);
        return m_hmap;
    }

    /// <summary>
    /// This stub applies only the paint part of the settings: the level, raise and smooth flags are
    /// ignored and heights never change. The game's terrain component also reshapes heights from
    /// those flags.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, Vector3 rot, TerrainOp.Settings modifier)
    {
        if (modifier.m_paintCleared) PaintCleared(pos, rot, modifier);
        GetHeightmap()?.Poke(0, false);
    }

    /// <summary>Paints the modifier's colour within its radius; on snow ground it clears the paint instead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PaintCleared(Vector3 worldPos, Vector3 rot, TerrainOp.Settings modifier)
    {
        Heightmap hmap = GetHeightmap();
        if (hmap == null) return;
        int size = hmap.m_width + 1;
        if (m_paintMask == null || m_paintMask.Length != size * size)
        {
            m_paintMask = new Color[size * size];
            m_modifiedPaint = new bool[size * size];
        }
        bool snowGround = WorldGenerator.IsDeepnorth(worldPos.x, worldPos.z);
        Color target = snowGround ? new Color(0f, 0f, 0f, 0f) : PaintColor(modifier.m_paintType);
        for (int i = 0; i < m_paintMask.Length; i++)
        {
            Vector3 p = hmap.VertexMaskToWorld(i % size, i / size);
            float dx = p.x - worldPos.x, dz = p.z - worldPos.z;
            if (dx * dx + dz * dz > modifier.m_paintRadius * modifier.m_paintRadius) continue;
            Color current = m_modifiedPaint[i] ? m_paintMask[i] : hmap.GetBasePaint(i);
            m_paintMask[i] = Color.Lerp(current, target, Mathf.Clamp01(modifier.m_paintStrength));
            m_modifiedPaint[i] = true;
        }
    }

    private static Color PaintColor(TerrainModifier.PaintType type)
    {
        switch (type)
        {
            case TerrainModifier.PaintType.Dirt: return new Color(1f, 0f, 0f, 0f);
            case TerrainModifier.PaintType.Cultivate: return new Color(0f, 1f, 0f, 0f);
            case TerrainModifier.PaintType.Paved: return new Color(0f, 0f, 1f, 0f);
            default: return new Color(0f, 0f, 0f, 0f);
        }
    }

    internal void ApplyPaint(Color[] pixels)
    {
        if (m_modifiedPaint == null) return;
        for (int i = 0; i < pixels.Length && i < m_modifiedPaint.Length; i++)
            if (m_modifiedPaint[i]) pixels[i] = m_paintMask[i];
    }
}

/// <summary>A one-shot terrain operation: applied to the zone's TerrainComp when it wakes, then removed.</summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public bool m_raise;
        public bool m_smooth;
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType = TerrainModifier.PaintType.Reset;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
    }

    public Settings m_settings = new Settings();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null) comp.DoOperation(transform.position, transform.rotation.eulerAngles, m_settings);
        Destroy(gameObject);
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
        ClearVegetation
    }

    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    public PaintType m_paintType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);
}
