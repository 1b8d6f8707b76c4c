// Plain stand-in for Valheim's environment and map: EnvMan with its environments, EnvZone, ClutterSystem, mist components and Minimap.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public GameObject[] m_psystems = new GameObject[0];
    public GameObject m_envObject;
    public AudioClip m_ambientLoop;
    public float m_ambientVol = 0.3f;
}

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

/// <summary>
/// Picks the environment at the local player: the override if any, else a weighted pick from the biome's
/// environments, drawn anew every m_environmentDuration seconds; the current environment's particle systems emit
/// and its environment object is active.
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public float m_environmentDuration = 120f;
    public string m_debugEnv = "";
    private EnvSetup m_currentEnv;
    private GameObject[] m_currentPSystems;
    private GameObject m_currentEnvObject;
    private long m_environmentPeriod = -1L;
    private Heightmap.Biome m_currentBiome;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => UpdateEnvironment();

    private void UpdateEnvironment()
    {
        if (Player.m_localPlayer == null || ZNet.instance == null || WorldGenerator.instance == null) return;
        long period = (long)(ZNet.instance.GetTimeSeconds() / m_environmentDuration);
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(Player.m_localPlayer.transform.position);
        string environmentOverride = GetEnvironmentOverride();
        EnvSetup selected = !string.IsNullOrEmpty(environmentOverride) ? GetEnv(environmentOverride) : null;
        if (selected == null)
        {
            if (period == m_environmentPeriod && biome == m_currentBiome && m_currentEnv != null) return;
            selected = SelectEnvironment(biome, period);
        }
        m_environmentPeriod = period;
        m_currentBiome = biome;
        SetEnvironment(selected);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string GetEnvironmentOverride() => string.IsNullOrEmpty(m_debugEnv) ? null : m_debugEnv;

    private EnvSetup SelectEnvironment(Heightmap.Biome biome, long period)
    {
        List<EnvEntry> entries = GetAvailableEnvironments(new BiomeSector(null, biome));
        if (entries == null || entries.Count == 0) return m_environments.Count > 0 ? m_environments[0] : null;
        float total = 0f;
        foreach (EnvEntry entry in entries) total += entry.m_weight;
        float roll = (float)new System.Random(unchecked((int)period * 7919 ^ (int)biome)).NextDouble() * total;
        foreach (EnvEntry entry in entries)
        {
            roll -= entry.m_weight;
            if (roll <= 0f) return entry.m_env;
        }
        return entries[entries.Count - 1].m_env;
    }

    private void SetEnvironment(EnvSetup env)
    {
        if (env == m_currentEnv || env == null) return;
        if (m_currentPSystems != null) SetParticleArrayEnabled(m_currentPSystems, false);
        m_currentEnv = env;
        m_currentPSystems = env.m_psystems;
        if (m_currentEnvObject != null) m_currentEnvObject.SetActive(false);
        m_currentEnvObject = env.m_envObject;
        if (m_currentEnvObject != null) m_currentEnvObject.SetActive(true);
        if (m_currentPSystems != null) SetParticleArrayEnabled(m_currentPSystems, true);
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(env => env.m_name == name);

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector sector)
    {
        foreach (BiomeEnvSetup setup in m_biomes)
            if (sector != null && setup.m_biome == sector.m_biome) return setup.m_environments;
        return null;
    }

    /// <summary>Turns the emission of the particle systems under the given objects on or off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (GameObject root in psystems)
        {
            if (root == null) continue;
            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = enabled;
            }
        }
    }

    /// <summary>Drops the current environment and picks it again now.</summary>
    public void ForceInstantEnvironmentSwitch()
    {
        m_currentEnv = null;
        m_environmentPeriod = -1L;
        UpdateEnvironment();
    }

    public static bool IsDay()
    {
        if (ZNet.instance == null) return true;
        double fraction = ZNet.instance.GetTimeSeconds() % ZNet.DayLength / ZNet.DayLength;
        return fraction >= 0.25 && fraction < 0.75;
    }
}

/// <summary>An area with its own environment (interiors), shown from outside through its exterior mesh.</summary>
public class EnvZone : MonoBehaviour
{
    public string m_environment = "";
    public MeshRenderer m_exteriorMesh;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_exteriorMesh != null) m_exteriorMesh.forceRenderingOff = false;
    }
}

/// <summary>Draws clutter (grass, snow groundcover) as instances.</summary>
public class InstanceRenderer : MonoBehaviour
{
    private Mesh m_mesh;
    private Material m_material;

    /// <summary>
    /// Setup only stores the mesh and material here, and nothing in this stub draws them. In the
    /// game, the InstanceRenderer renders its clutter instances every frame.
    /// </summary>
    public void Setup(Mesh mesh, Material material)
    {
        m_mesh = mesh;
        m_material = material;
    }
}

/// <summary>
/// Places clutter in 16 m patches within m_distance of the player: each clutter's m_amount points per patch,
/// kept where the ground's biome and altitude suit it. ResetGrass drops patches so that they are placed again.
/// </summary>
public class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_amount = 10;
        public float m_minAlt = -1000f;
        public float m_maxAlt = 1000f;
    }

    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_grassPatchSize = 16f;
    public float m_distance = 32f;
    private readonly Dictionary<Vector2s, List<KeyValuePair<Clutter, Vector3>>> m_patches = new Dictionary<Vector2s, List<KeyValuePair<Clutter, Vector3>>>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        Vector3 center = Player.m_localPlayer.transform.position;
        int reach = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        int px = Mathf.FloorToInt(center.x / m_grassPatchSize), pz = Mathf.FloorToInt(center.z / m_grassPatchSize);
        for (int dz = -reach; dz <= reach; dz++)
            for (int dx = -reach; dx <= reach; dx++)
            {
                Vector2s patch = new Vector2s(px + dx, pz + dz);
                if (!m_patches.ContainsKey(patch)) m_patches[patch] = GenerateVegPatch(patch);
            }
    }

    /// <summary>The clutter instances of the patch.</summary>
    public List<KeyValuePair<Clutter, Vector3>> GetPatch(Vector3 point)
    {
        m_patches.TryGetValue(new Vector2s(Mathf.FloorToInt(point.x / m_grassPatchSize), Mathf.FloorToInt(point.z / m_grassPatchSize)), out var patch);
        return patch;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<KeyValuePair<Clutter, Vector3>> GenerateVegPatch(Vector2s patch)
    {
        List<KeyValuePair<Clutter, Vector3>> instances = new List<KeyValuePair<Clutter, Vector3>>();
        System.Random random = new System.Random(patch.x * 7919 ^ patch.y);
        Vector3 corner = new Vector3(patch.x * m_grassPatchSize, 0f, patch.y * m_grassPatchSize);
        foreach (Clutter clutter in m_clutter)
        {
            if (!clutter.m_enabled || clutter.m_prefab == null) continue;
            for (int i = 0; i < clutter.m_amount; i++)
            {
                Vector3 p = corner + new Vector3((float)random.NextDouble() * m_grassPatchSize, 0f, (float)random.NextDouble() * m_grassPatchSize);
                if (!GetGroundInfo(p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)) continue;
                if ((clutter.m_biome & biome) == 0) continue;
                float altitude = point.y - WorldGenerator.WaterLevel;
                if (altitude < clutter.m_minAlt || altitude > clutter.m_maxAlt) continue;
                instances.Add(new KeyValuePair<Clutter, Vector3>(clutter, point));
            }
        }
        return instances;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool GetGroundInfo(Vector3 p, out Vector3 point, out Vector3 normal, out Heightmap hmap, out Heightmap.Biome biome)
    {
        point = p;
        normal = Vector3.up;
        biome = Heightmap.Biome.None;
        hmap = Heightmap.FindHeightmap(p);
        if (hmap == null || !hmap.GetWorldHeight(p, out point.y)) return false;
        hmap.GetWorldNormal(point, out normal);
        biome = hmap.GetBiome(point);
        return true;
    }

    public void ResetGrass(Vector3 center, float radius)
    {
        List<Vector2s> drop = new List<Vector2s>();
        float half = m_grassPatchSize / 2f;
        foreach (Vector2s patch in m_patches.Keys)
        {
            float dx = (patch.x * m_grassPatchSize + half) - center.x, dz = (patch.y * m_grassPatchSize + half) - center.z;
            if (dx * dx + dz * dz <= (radius + m_grassPatchSize) * (radius + m_grassPatchSize)) drop.Add(patch);
        }
        foreach (Vector2s patch in drop) m_patches.Remove(patch);
    }
}

/// <summary>
/// Mistlands mist: each frame emits mist particles from its particle system at random points around the local
/// player that lie in a Mister volume and in no demister.
/// </summary>
public class ParticleMist : MonoBehaviour
{
    public float m_radius = 30f;
    public float m_height = 10f;
    public int m_emitPerFrame = 2;
    private readonly System.Random m_random = new System.Random(1);

    /// <summary>
    /// Both demister checks return a fixed false in this stub, so every point inside a Mister
    /// volume can receive mist. In the game, demisters such as the Wisplight hold mist back around
    /// them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInsideOtherDemister(Vector3 p, float radius) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InsideDemister(Vector3 p) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        ParticleSystem system = GetComponent<ParticleSystem>();
        if (system == null || Player.m_localPlayer == null) return;
        float radius = system.main.startSize.constant / 2f;
        for (int i = 0; i < m_emitPerFrame; i++)
        {
            float angle = (float)m_random.NextDouble() * Mathf.PI * 2f, distance = Mathf.Sqrt((float)m_random.NextDouble()) * m_radius;
            Vector3 p = Player.m_localPlayer.transform.position + new Vector3(Mathf.Cos(angle) * distance, (float)m_random.NextDouble() * m_height, Mathf.Sin(angle) * distance);
            if (Mister.InsideMister(p) && !InsideDemister(p) && !IsInsideOtherDemister(p, radius)) system.Emit(new ParticleSystem.EmitParams { position = p }, 1);
        }
    }
}

/// <summary>Ground mist: every m_interval seconds emits a particle from its particle system at a random ground point within m_radius.</summary>
public class MistEmitter : MonoBehaviour
{
    public float m_radius = 10f;
    public float m_interval = 0.1f;
    private float m_time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetRandomPoint(Vector3 center, float radius, out Vector3 p)
    {
        Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
        p = center + new Vector3(offset.x, 0f, offset.y);
        return Heightmap.GetHeight(p, out p.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_interval) return;
        m_time = 0f;
        ParticleSystem system = GetComponent<ParticleSystem>();
        if (system != null && GetRandomPoint(transform.position, m_radius, out Vector3 p)) system.Emit(new ParticleSystem.EmitParams { position = p }, 1);
    }
}

/// <summary>A mist volume: mist stands within m_radius of it, up to m_height above it.</summary>
public class Mister : MonoBehaviour
{
    private static readonly List<Mister> s_instances = new List<Mister>();
    public float m_radius = 46f;
    public float m_height = 300f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() => s_instances.Add(this);

    public void OnDisable() => s_instances.Remove(this);

    public static bool InsideMister(Vector3 p)
    {
        foreach (Mister mister in s_instances)
        {
            Vector3 d = p - mister.transform.position;
            if (d.x * d.x + d.z * d.z < mister.m_radius * mister.m_radius && d.y < mister.m_height) return true;
        }
        return false;
    }
}

/// <summary>The map: a large and a small map image; M switches between them.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public static Minimap instance;
    public RawImage m_mapImageLarge;
    public RawImage m_mapImageSmall;
    public MapMode m_mode;
    public float m_pixelSize = 64f;
    public int m_textureSize = 256;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => SetMapMode(MapMode.Small);

    private void Update()
    {
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_mapImageLarge != null) m_mapImageLarge.gameObject.SetActive(mode == MapMode.Large);
        if (m_mapImageSmall != null) m_mapImageSmall.gameObject.SetActive(mode == MapMode.Small);
    }
}
