// Plain stand-in for Valheim's creature spawning: SpawnSystem (one per zone), CreatureSpawner, SpawnArea and TriggerSpawner.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Spawns creatures in its zone near players: every m_updateInterval seconds each spawn entry whose creature
/// count in the zone is below m_maxSpawned runs FindBaseSpawnPoint, IsSpawnPointGood, then Spawn.
/// </summary>
public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 40f;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
    }

    public List<SpawnData> m_spawners = new List<SpawnData>();
    public float m_updateInterval = 4f;
    private float m_nextUpdate;

    private void Update()
    {
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + m_updateInterval;
        List<Player> players = new List<Player>();
        foreach (Player player in Player.GetAllPlayers())
            if (InsideZone(player.transform.position, 64f)) players.Add(player);
        if (players.Count == 0) return;
        foreach (SpawnData spawn in m_spawners)
        {
            if (!spawn.m_enabled || spawn.m_prefab == null || CountInZone(spawn.m_prefab.name) >= spawn.m_maxSpawned) continue;
            if (UnityEngine.Random.value * 100f > spawn.m_spawnChance) continue;
            if (!FindBaseSpawnPoint(spawn, players, out Vector3 spawnCenter, out Player targetPlayer)) continue;
            Vector3 spawnPoint = spawnCenter;
            if (IsSpawnPointGood(spawn, ref spawnPoint)) Spawn(spawn, spawnPoint, false);
        }
    }

    private int CountInZone(string prefabName)
    {
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
            if (Utils.GetPrefabName(character.gameObject) == prefabName && InsideZone(character.transform.position)) count++;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InsideZone(Vector3 point, float extra = 0f)
    {
        Vector3 center = transform.position;
        float half = ZoneSystem.ZoneSize / 2f + extra;
        return Mathf.Abs(point.x - center.x) <= half && Mathf.Abs(point.z - center.z) <= half;
    }

    /// <summary>A point in this zone at the spawn distance from a random player, good for the spawn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindBaseSpawnPoint(SpawnData spawn, List<Player> allPlayers, out Vector3 spawnCenter, out Player targetPlayer)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            Player player = allPlayers[UnityEngine.Random.Range(0, allPlayers.Count)];
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            Vector3 point = player.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * spawn.m_spawnDistance;
            if (!InsideZone(point) || !IsSpawnPointGood(spawn, ref point)) continue;
            spawnCenter = point;
            targetPlayer = player;
            return true;
        }
        spawnCenter = Vector3.zero;
        targetPlayer = null;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        if (!ZoneSystem.instance.GetGroundData(ref spawnPoint, out Vector3 normal, out Heightmap.Biome biome, out _, out _)) return false;
        if ((spawn.m_biome & biome) == 0) return false;
        float altitude = spawnPoint.y - WorldGenerator.WaterLevel;
        if (altitude < spawn.m_minAltitude || altitude > spawn.m_maxAltitude) return false;
        if (normal.y < Mathf.Cos(spawn.m_maxTilt * Mathf.Deg2Rad) || normal.y > Mathf.Cos(spawn.m_minTilt * Mathf.Deg2Rad)) return false;
        return !ZoneSystem.instance.IsBlocked(spawnPoint) && !Player.IsPlayerInRange(spawnPoint, 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        // eventSpawner is ignored in this stub, and the creature is only instantiated with a
        // random yaw, unlike the game's spawner, which also gives the creature a level and other
        // setup.
        Instantiate(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
    }
}

/// <summary>Spawns its creature at its own position.</summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null) return null;
        // This stub spawns at once on every call, with no respawn timer or level, unlike the
        // game's CreatureSpawner, which waits out its respawn time and rolls a level.
        return Instantiate(m_creaturePrefab, transform.position, transform.rotation).GetComponent<ZNetView>();
    }
}

/// <summary>Spawns one of its prefabs at a point around it.</summary>
public class SpawnArea : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();
    public float m_spawnRadius = 4f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnOne()
    {
        if (m_prefabs.Count == 0) return false;
        GameObject prefab = m_prefabs[UnityEngine.Random.Range(0, m_prefabs.Count)];
        if (!FindSpawnPoint(prefab, out Vector3 point)) return false;
        Instantiate(prefab, point, Quaternion.identity);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        Vector2 offset = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
        point = transform.position + new Vector3(offset.x, 0f, offset.y);
        return Heightmap.GetHeight(point, out point.y);
    }
}

/// <summary>Spawns its creature when triggered.</summary>
public class TriggerSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Spawn()
    {
        if (m_creaturePrefab == null) return false;
        Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        return true;
    }
}
