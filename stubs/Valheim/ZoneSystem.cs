// Plain stand-in for Valheim's ZoneSystem (64 m zones loaded around the player, vegetation, locations) and the location components.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 7919 ^ y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        /// <summary>Objects per zone, from m_min to m_max.</summary>
        public float m_min;
        public float m_max = 10f;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public Heightmap.Biome m_biome;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 90f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public bool m_unique;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius;
        public bool m_snapToWater;
        public float m_maxTerrainDelta = 2f;
        public bool m_randomRotation = true;
        public bool m_slopeRotation;
        public int Hash => m_prefabName.GetStableHashCode();
        public ZoneLocation AltBiomeParent => null;
    }

    public static ZoneSystem instance;
    public const float ZoneSize = 64f;

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    /// <summary>Zones loaded in each direction from the player's zone.</summary>
    public int m_activeArea = 2;
    public GameObject m_zoneCtrlPrefab;
    /// <summary>The mist put on each Mistlands zone: a Mister volume and a MistEmitter.</summary>
    public GameObject m_mistPrefab;

    private readonly HashSet<Vector2s> m_loadedZones = new HashSet<Vector2s>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly Dictionary<Vector2s, ZoneLocation> m_locationInstances = new Dictionary<Vector2s, ZoneLocation>();
    private readonly List<GameObject> m_zoneRoots = new List<GameObject>();

    internal IEnumerable<Vector2s> LoadedZones => m_loadedZones;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        foreach (GameObject root in m_zoneRoots)
            if (root != null) Destroy(root);
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) LoadZonesAround(Player.m_localPlayer.transform.position);
    }

    /// <summary>
    /// Zones only ever join m_loadedZones here, and nothing in this stub removes one, so every zone
    /// the player has passed stays loaded. In the game, zones that fall outside the active area are
    /// unloaded.
    /// </summary>
    internal void LoadZonesAround(Vector3 point)
    {
        Vector2s center = GetZone(point);
        for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            {
                Vector2s zone = new Vector2s(center.x + dx, center.y + dy);
                if (!m_loadedZones.Contains(zone)) LoadZone(zone);
            }
    }

    /// <summary>Creates the zone's heightmap, terrain compiler, spawn system and Mistlands mist; vegetation the first time.</summary>
    private void LoadZone(Vector2s zone)
    {
        Vector3 position = GetZonePos(zone);
        GameObject root = new GameObject("Zone " + zone);
        root.transform.position = position;
        m_zoneRoots.Add(root);
        GameObject terrain = new GameObject("Heightmap");
        terrain.transform.SetParent(root.transform, false);
        terrain.AddComponent<MeshFilter>();
        terrain.AddComponent<MeshRenderer>();
        terrain.AddComponent<Heightmap>().Generate();
        if (m_zoneCtrlPrefab != null) Instantiate(m_zoneCtrlPrefab, position, Quaternion.identity, root.transform);
        if (m_mistPrefab != null && WorldGenerator.instance.GetBiome(position.x, position.z) == Heightmap.Biome.Mistlands)
            Instantiate(m_mistPrefab, position, Quaternion.identity, root.transform);
        m_loadedZones.Add(zone);
        if (m_generatedZones.Add(zone))
        {
            GameObject compiler = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("_TerrainCompiler") : null;
            if (compiler != null) Instantiate(compiler, position, Quaternion.identity);
            PlaceVegetation(zone);
        }
    }

    private void PlaceVegetation(Vector2s zone)
    {
        Vector3 center = GetZonePos(zone);
        System.Random random = new System.Random((WorldGenerator.instance.GetSeed() * 397 ^ zone.x) * 397 ^ zone.y);
        foreach (ZoneVegetation vegetation in m_vegetation)
        {
            if (!vegetation.m_enable || vegetation.m_prefab == null) continue;
            int count = (int)Mathf.Lerp(vegetation.m_min, vegetation.m_max, (float)random.NextDouble());
            for (int i = 0; i < count; i++)
            {
                Vector3 p = center + new Vector3(((float)random.NextDouble() - 0.5f) * ZoneSize, 0f, ((float)random.NextDouble() - 0.5f) * ZoneSize);
                float rotation = (float)random.NextDouble() * 360f;
                float scale = Mathf.Lerp(vegetation.m_scaleMin, vegetation.m_scaleMax, (float)random.NextDouble());
                if ((WorldGenerator.instance.GetBiome(p.x, p.z) & vegetation.m_biome) == 0) continue;
                if (!GetGroundData(ref p, out Vector3 normal, out _, out _, out _)) continue;
                float altitude = p.y - WorldGenerator.WaterLevel;
                if (altitude < vegetation.m_minAltitude || altitude > vegetation.m_maxAltitude) continue;
                if (normal.y > Mathf.Cos(vegetation.m_minTilt * Mathf.Deg2Rad) + 0.0001f || normal.y < Mathf.Cos(vegetation.m_maxTilt * Mathf.Deg2Rad)) continue;
                GameObject go = Instantiate(vegetation.m_prefab, p, Quaternion.Euler(0f, rotation, 0f));
                ZNetView view = go.GetComponent<ZNetView>();
                if (view != null) view.SetLocalScale(Vector3.one * scale);
                else go.transform.localScale = Vector3.one * scale;
            }
        }
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * ZoneSize, 0f, id.y * ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => m_loadedZones.Contains(GetZone(point));

    public bool IsZoneLoaded(Vector2s zone) => m_loadedZones.Contains(zone);

    public bool GetGroundHeight(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);

    /// <summary>Puts p on the ground and tells its normal, biome, biome area and heightmap.</summary>
    public bool GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        biomeArea = Heightmap.BiomeArea.Median;
        normal = Vector3.up;
        hmap = Heightmap.FindHeightmap(p);
        if (hmap == null || !hmap.GetWorldHeight(p, out float height))
        {
            biome = WorldGenerator.instance.GetBiome(p);
            return false;
        }
        p.y = height;
        hmap.GetWorldNormal(p, out normal);
        biome = hmap.GetBiome(p);
        return true;
    }

    private static readonly Collider[] s_blockers = new Collider[8];

    /// <summary>Whether a solid collider stands on the point.</summary>
    public bool IsBlocked(Vector3 p)
    {
        int count = Physics.OverlapSphereNonAlloc(p + Vector3.up * 0.5f, 0.5f, s_blockers, LayerMask.GetMask("Default", "static_solid", "piece"));
        for (int i = 0; i < count; i++)
            if (s_blockers[i] != null && !s_blockers[i].isTrigger) return true;
        return false;
    }

    public bool ZoneHasLocation(Vector3 point) => m_locationInstances.ContainsKey(GetZone(point));

    private ZoneLocation GetLocation(int hash)
    {
        foreach (ZoneLocation location in m_locations)
            if (location.Hash == hash) return location;
        return null;
    }

    internal ZoneLocation FindLocation(int hash) => GetLocation(hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldDelayProxyLocationSpawning(int hash)
    {
        ZoneLocation location = GetLocation(hash);
        return location != null && !location.m_prefab.IsLoaded;
    }

    /// <summary>
    /// Full: instantiates the location's networked objects as objects of their own and a LocationProxy
    /// (returned) that shows the rest. Client: instantiates the rest only (returned).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool spawnNow = true)
    {
        GameObject prefab = location.m_prefab.Asset;
        if (prefab == null) return null;
        ZNetView[] views = prefab.GetComponentsInChildren<ZNetView>(true);
        if (mode != SpawnMode.Client)
        {
            UnityEngine.Random.InitState(seed);
            foreach (ZNetView view in views)
            {
                if (view.gameObject == prefab) continue;
                Vector3 local = prefab.transform.InverseTransformPoint(view.transform.position);
                Quaternion localRotation = Quaternion.Inverse(prefab.transform.rotation) * view.transform.rotation;
                GameObject spawned = Instantiate(view.gameObject, pos + rot * local, rot * localRotation);
                spawnedGhostObjects?.Add(spawned);
            }
            m_locationInstances[GetZone(pos)] = location;
            GameObject proxyPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("LocationProxy") : null;
            if (proxyPrefab == null) return null;
            GameObject proxy = Instantiate(proxyPrefab, pos, rot);
            ZDO zdo = proxy.GetComponent<ZNetView>().GetZDO();
            zdo?.Set(LocationProxy.LocationKey, location.Hash);
            zdo?.Set(LocationProxy.SeedKey, seed);
            proxy.GetComponent<LocationProxy>().SpawnLocation();
            return proxy;
        }
        bool[] active = new bool[views.Length];
        for (int i = 0; i < views.Length; i++)
        {
            active[i] = views[i].gameObject.activeSelf;
            if (views[i].gameObject != prefab) views[i].gameObject.SetActive(false);
        }
        try
        {
            GameObject instance = Instantiate(prefab, pos, rot);
            foreach (ZNetView copy in instance.GetComponentsInChildren<ZNetView>(true))
                if (copy.gameObject != instance) DestroyImmediate(copy.gameObject);
            return instance;
        }
        finally
        {
            for (int i = 0; i < views.Length; i++) views[i].gameObject.SetActive(active[i]);
        }
    }
}

/// <summary>A placed location's definition, on the root of a location prefab.</summary>
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public Heightmap.Biome m_biome;
    public float m_exteriorRadius = 10f;
    public bool m_hasInterior;
    public string m_interiorEnvironment = "";
    public Transform m_interiorTransform;
    public bool m_useCustomInteriorTransform;
    public DungeonGenerator m_generator;

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideLocation(Vector3 point, float distance)
    {
        foreach (Location location in s_allLocations)
        {
            Vector3 d = location.transform.position - point;
            float reach = location.m_exteriorRadius + distance;
            if (d.x * d.x + d.z * d.z < reach * reach) return true;
        }
        return false;
    }
}

/// <summary>The networked anchor of a spawned location; it shows the location's non-networked parts.</summary>
public class LocationProxy : MonoBehaviour
{
    internal static readonly int LocationKey = "location".GetStableHashCode();
    internal static readonly int SeedKey = "seed".GetStableHashCode();
    private ZNetView m_nview;
    private GameObject m_instance;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SpawnLocation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation()
    {
        if (m_instance != null || m_nview == null || !m_nview.IsValid() || ZoneSystem.instance == null) return false;
        ZoneSystem.ZoneLocation location = ZoneSystem.instance.FindLocation(m_nview.GetZDO().GetInt(LocationKey));
        if (location == null) return false;
        m_instance = ZoneSystem.instance.SpawnLocation(location, m_nview.GetZDO().GetInt(SeedKey), transform.position, transform.rotation, ZoneSystem.SpawnMode.Client, null);
        if (m_instance != null) m_instance.transform.SetParent(transform, true);
        return m_instance != null;
    }
}

public class DungeonGenerator : MonoBehaviour
{
    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    public List<SoftReference<GameObject>> m_availableRooms = new List<SoftReference<GameObject>>();

    public List<SoftReference<GameObject>> GetAvailableRoomPrefabs() => m_availableRooms;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRoomLoaded()
    {
    }
}

public class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;

    public void Reset() => gameObject.SetActive(true);
}

public class RandomObject : MonoBehaviour
{
    public void Reset()
    {
        for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.SetActive(true);
    }
}

/// <summary>
/// The body is empty in this stub. In the game, a Vegvisir can be interacted with to mark a boss
/// location on the map.
/// </summary>
public class Vegvisir : MonoBehaviour
{
}

/// <summary>
/// The body is empty in this stub. In the game, an OfferingBowl accepts an offering item and
/// summons the boss.
/// </summary>
public class OfferingBowl : MonoBehaviour
{
}

/// <summary>
/// The body is empty in this stub. In the game, a BossStone shows whether its boss has been
/// defeated.
/// </summary>
public class BossStone : MonoBehaviour
{
}
