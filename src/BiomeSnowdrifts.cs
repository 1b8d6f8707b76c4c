/*
 * Puts snow inside shield-generator domes whose selected biome is Deep North, along two paths. On
 * clients, UpdateGroundcover polls twice a second and picks the first active Deep North dome. Once
 * that dome's radius has settled, it scatters copies of the game's snow groundcover mesh under one
 * root object; state changes, destruction or disabling tear that root down so a later poll
 * rebuilds it. On the server, dome events decide per DomeKey whether drifts are done
 * (s_spawnedKeys) or must be retried from UpdatePending (s_pendingSpawn). Drift objects are
 * networked and tagged in their ZDOs with the owning key, which is how they are counted and
 * removed. Both scatter loops seed UnityEngine.Random from the world seed and the dome, then
 * restore the previous global state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Snow cover for shield-generator domes set to the Deep North biome.
    /// Client-side groundcover built from the vanilla snow groundcover mesh,
    /// scattered inside the dome under a root GameObject.
    /// Optional persistent drift objects spawned on the server
    /// (disabled unless kSpawnDriftObjects is set).
    /// </summary>
    public static partial class BiomeSnowdrifts
    {
        /// <summary>
        /// Gates the drift path: while false, EnsureSpawned only removes tagged drifts and marks
        /// the dome, and RegisterToScene adds no prefab.
        /// </summary>
        internal static readonly bool kSpawnDriftObjects = false;

        private const string PrefabName = "biomegen_snowdrift";
        /// <summary>
        /// ZDO key set to 1 on every drift; CountOwned and ClearDrifts match it together with
        /// kDome, which holds the owning DomeKey.
        /// </summary>
        private const string kTag = "biomegen_drift";
        private const string kDome = "biomegen_driftdome";

        private const float GeneratorClearMargin = 4.5f; // keep clear around the generator
        private const float PlayerClearMargin = 2.5f;    // keep clear around players
        private const float MinSpacing = 2.3f;           // between drifts
        /// <summary>
        /// Used only by TrySpawnDrifts; the groundcover uses its own 35° limit.
        /// </summary>
        private const float MaxSlopeDeg = 30f;           // do not on steep slope

        /// <summary>
        /// Server-side domes whose EnsureSpawned returned false; UpdatePending retries them until
        /// they succeed or stop qualifying.
        /// </summary>
        static readonly List<ShieldGeneratorBiomeChanger> s_pendingSpawn = new List<ShieldGeneratorBiomeChanger>();
        // Dome keys whose drifts have already been handled
        static readonly HashSet<long> s_spawnedKeys = new HashSet<long>();

        /// <summary>
        /// Maximum vertical scale of a groundcover instance.
        /// </summary>
        const float HeightMult = 18f;

        /// <summary>
        /// Horizontal scale of a groundcover instance.
        /// </summary>
        const float RadialMult = 4f;

        /// <summary>
        /// Groundcover instances per square unit of dome area. targetCount is round(PI * r * r *
        /// 0.04) clamped to 20..150, so r = 20 gives 50, r = 10 gives 13 raised to 20, and r = 40
        /// gives 201 capped at 150.
        /// </summary>
        const float Density = 0.04f;
        const int MinCount = 20;
        const int MaxCount = 150;

        /// <summary>
        /// Single parent of all groundcover instances, so ClearGroundcover removes the whole layer
        /// with one Destroy.
        /// </summary>
        static GameObject s_gcRoot;
        /// <summary>
        /// Fallback material, created once and reused whenever the clutter mesh comes without a
        /// material.
        /// </summary>
        static Material s_gcMaterial;
        /// <summary>
        /// Only one groundcover layer exists at a time; this flag blocks respawning until
        /// ClearGroundcover resets it.
        /// </summary>
        static bool s_gcSpawned;
        /// <summary>
        /// Time.time before which UpdateGroundcover does nothing.
        /// </summary>
        static float s_nextGcCheck;
        static int s_gcCount;

        static GameObject s_driftPrefab;
        /// <summary>
        /// Set after a BuildPrefab exception and never reset, so the prefab is not rebuilt and
        /// EnsureSpawned treats every dome as done.
        /// </summary>
        static bool s_prefabFailed;

        internal static bool Enabled
        {
            // True while the config entry is still unbound.
            get { return SnowEnabled == null || SnowEnabled.Value; }
        }

        public static ConfigEntry<bool> SnowEnabled;

        /// <summary>
        /// Looks up WorldGenerator.GetBiomeHeight by its exact parameter list, including the by-ref
        /// Color. It is null if no overload matches, and GetWorldgenSnowDepth then returns 0.
        /// </summary>
        static readonly MethodInfo GetBiomeHeightMethod = AccessTools.Method(
            typeof(WorldGenerator), "GetBiomeHeight",
            new[] { typeof(Heightmap.Biome), typeof(float), typeof(float), typeof(Color).MakeByRefType(), typeof(bool), typeof(bool) });

        /// <summary>The world generator's own Deep North snow at a point, 0..1.</summary>
        static float GetWorldgenSnowDepth(float x, float z)
        {
            if (WorldGenerator.instance == null || GetBiomeHeightMethod == null) return 0f;
            // Reflection copies by-ref results back into the argument array, so args[3] holds the
            // colour written by GetBiomeHeight. Its alpha, clamped to 0..1, is the snow depth.
            object[] args = { Heightmap.Biome.DeepNorth, x, z, Color.clear, false, false };
            GetBiomeHeightMethod.Invoke(WorldGenerator.instance, args);
            return Mathf.Clamp01(((Color)args[3]).a);
        }

        public static void Setup()
        {
        }

        /// <summary>Retry deferred domes (server only). Called from dome UpdateSectorState.</summary>
        internal static void UpdatePending()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = s_pendingSpawn.Count - 1; i >= 0; i--)
            {
                var sgbc = s_pendingSpawn[i];
                // Domes that are gone, disabled or no longer Deep North are dropped here without
                // clearing anything.
                if (sgbc == null || !Enabled || !sgbc.DomeActive
                    || sgbc.SelectedBiome != Heightmap.Biome.DeepNorth)
                {
                    s_pendingSpawn.RemoveAt(i);
                    continue;
                }
                // A dome stays in the list only while EnsureSpawned keeps failing, for example
                // while its key is 0 or its radius has not settled.
                if (IsSpawned(sgbc) || EnsureSpawned(sgbc))
                    s_pendingSpawn.RemoveAt(i);
            }
        }

        // ---------- Groundcover ----------
        // Spawned for the first active, settled Deep North dome; cleared when it goes away.

        internal static void UpdateGroundcover()
        {
            // Throttles the dome scan to once every 0.5 seconds of game time.
            if (Time.time < s_nextGcCheck) return;
            s_nextGcCheck = Time.time + 0.5f;
            if (!Enabled)
            {
                if (s_gcSpawned) ClearGroundcover();
                return;
            }
            ShieldGeneratorBiomeChanger dome = null;
            // Only the first qualifying dome in the list gets groundcover; further Deep North
            // domes are not covered.
            for (int i = 0; i < ShieldGeneratorBiomeChanger.All.Count; i++)
            {
                var s = ShieldGeneratorBiomeChanger.All[i];
                if (s != null && s.DomeActive && s.SelectedBiome == Heightmap.Biome.DeepNorth)
                {
                    dome = s;
                    break;
                }
            }
            // A dome whose radius has not settled is treated like no dome, so the layer is built
            // only after settling.
            if (dome == null || !dome.RadiusSettled)
            {
                if (s_gcSpawned) ClearGroundcover();
                return;
            }
            if (s_gcSpawned) return;
            SpawnGroundcover(dome);
        }

        /// <summary>
        /// Borrows mesh and material from the first clutter entry whose prefab name contains
        /// groundcover_snow, reading private fields of its InstanceRenderer. It then scatters plain
        /// MeshFilter/MeshRenderer objects. If no mesh is found or an exception is thrown,
        /// s_gcSpawned stays false and the next poll tries again.
        /// </summary>
        static void SpawnGroundcover(ShieldGeneratorBiomeChanger dome)
        {
            try
            {
                Mesh sharedMesh = null;
                Material sharedMaterial = null;

                if (ClutterSystem.instance != null)
                {
                    foreach (var cl in ClutterSystem.instance.m_clutter)
                    {
                        if (cl == null || cl.m_prefab == null) continue;
                        if (!cl.m_prefab.name.Contains("groundcover_snow")) continue;
                        var ir = cl.m_prefab.GetComponent<InstanceRenderer>();
                        // The search stops at the first name match even when that match has no
                        // InstanceRenderer, which leaves the mesh null.
                        if (ir == null) break;
                        sharedMesh = AccessTools
                            .Field(typeof(InstanceRenderer), "m_mesh")
                            ?.GetValue(ir) as Mesh;
                        sharedMaterial = AccessTools
                            .Field(typeof(InstanceRenderer), "m_material")
                            ?.GetValue(ir) as Material;
                        break;
                    }
                }

                if (sharedMesh == null)
                {
                    Plugin.Log.LogWarning(Loc.Text("bg_msg_013"));
                    return;
                }

                Plugin.Log.LogInfo(
                    Loc.Format("bg_msg_132", sharedMaterial != null ? sharedMaterial.name : "NULL")
                    + Loc.Format("bg_msg_133", sharedMaterial != null && sharedMaterial.shader != null ? sharedMaterial.shader.name : "—"));

                if (sharedMaterial == null)
                    sharedMaterial = s_gcMaterial != null ? s_gcMaterial : (s_gcMaterial = CreateSnowMaterial());

                Vector3 c = dome.DomeCenter;
                float r = dome.DomeTargetRadius;
                Vector3 genPos = dome.transform.position;

                float spawnRadius = r - 1f;
                float slopeCos = Mathf.Cos(35f * Mathf.Deg2Rad); // skip slopes steeper than 35°

                // The same world seed, centre and DomeKey give the same layout on every client and
                // on every respawn; only the low 31 bits of the key are used.
                int seed = (WorldGenerator.instance != null
                    ? WorldGenerator.instance.GetSeed() : 0)
                    ^ (int)(c.x * 4271f) ^ (int)(c.z * 9187f)
                    ^ (int)(dome.DomeKey & 0x7fffffff);
                // The global Random state is saved here and restored after the loop, so other
                // users of UnityEngine.Random see an unchanged sequence.
                var prevState = UnityEngine.Random.state;
                UnityEngine.Random.InitState(seed);

                int targetCount = Mathf.Clamp(
                    Mathf.RoundToInt(Mathf.PI * r * r * Density),
                    MinCount, MaxCount);

                s_gcRoot = new GameObject("biomegen_snow_layer");
                UnityEngine.Object.DontDestroyOnLoad(s_gcRoot);

                var takenPositions = new List<Vector3>();
                int spawned = 0;
                int attempts = 0;
                // Eight draws per wanted instance, so crowded, steep or blocked domes end with
                // fewer instances; a target of 50 stops after 400 draws.
                int maxAttempts = targetCount * 8;

                while (spawned < targetCount && attempts < maxAttempts)
                {
                    attempts++;

                    // insideUnitCircle samples the disc uniformly, scaled here to spawnRadius.
                    Vector2 polar = UnityEngine.Random.insideUnitCircle * spawnRadius;
                    var pos = new Vector3(c.x + polar.x, 0f, c.z + polar.y);

                    if (Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(genPos.x, genPos.z))
                        < GeneratorClearMargin) continue;

                    bool nearOther = false;
                    for (int i = 0; i < takenPositions.Count; i++)
                    {
                        float dsx = pos.x - takenPositions[i].x;
                        float dsz = pos.z - takenPositions[i].z;
                        // Squared distances avoid a square root; a spacing of 2.3 means a
                        // threshold of 5.29.
                        if (dsx * dsx + dsz * dsz
                            < MinSpacing * MinSpacing)
                        {
                            nearOther = true;
                            break;
                        }
                    }
                    if (nearOther) continue;

                    // Ground height and slope; skip blocked areas.
                    Vector3 normal;
                    Heightmap.Biome biome;
                    Heightmap.BiomeArea biomeArea;
                    Heightmap hmap;
                    // GetGroundData replaces pos.y with the ground height and returns the surface
                    // normal. normal.y is the cosine of the slope angle, so smaller values mean
                    // steeper ground.
                    ZoneSystem.instance.GetGroundData(
                        ref pos, out normal, out biome, out biomeArea, out hmap);
                    if (normal.y < slopeCos) continue;
                    if (ZoneSystem.instance.IsBlocked(pos)) continue;

                    // The player list is read again on every attempt, and dead players do not
                    // block placement.
                    var playersNow = Player.GetAllPlayers();
                    bool closeToPlayer = false;
                    if (playersNow != null)
                    {
                        for (int i = 0; i < playersNow.Count; i++)
                        {
                            var pl = playersNow[i];
                            if (pl == null || pl.IsDead()) continue;
                            float ddx = pos.x - pl.transform.position.x;
                            float ddz = pos.z - pl.transform.position.z;
                            if (ddx * ddx + ddz * ddz
                                < PlayerClearMargin * PlayerClearMargin)
                            {
                                closeToPlayer = true;
                                break;
                            }
                        }
                    }
                    if (closeToPlayer) continue;

                    float snowDepth = GetWorldgenSnowDepth(pos.x, pos.z);
                    // Deeper worldgen snow gives taller instances. Depth 0.5 yields a multiplier
                    // of 13.5, so with randomScale 1.2 the instance is scaled 16.2 vertically and
                    // 4.8 horizontally.
                    float heightMult = Mathf.Lerp(9f, HeightMult, snowDepth);

                    float randomScale = UnityEngine.Random.Range(0.8f, 1.6f);
                    float randomRotY = UnityEngine.Random.Range(0f, 360f);

                    var go = new GameObject("snow_gc");
                    go.transform.SetParent(s_gcRoot.transform, false);
                    pos.y -= 0.15f; // snow sink in
                    go.transform.position = pos;
                    go.transform.rotation = Quaternion.Euler(0f, randomRotY, 0f);
                    go.transform.localScale = new Vector3(
                        randomScale * RadialMult,
                        randomScale * heightMult,
                        randomScale * RadialMult);

                    go.AddComponent<MeshFilter>().sharedMesh = sharedMesh;
                    go.AddComponent<MeshRenderer>().sharedMaterial = sharedMaterial;

                    // Spacing compares only X and Z, so recording the sunk position does not
                    // change it.
                    takenPositions.Add(pos);
                    spawned++;
                }

                UnityEngine.Random.state = prevState;
                // Set even when nothing was placed, so an empty layer is not retried until
                // ClearGroundcover runs.
                s_gcSpawned = true;
                s_gcCount = spawned;
                Plugin.Log.LogInfo(
                    Loc.Format("bg_msg_014", spawned)
                    + Loc.Format("bg_msg_015", sharedMesh.name, sharedMesh.bounds.size, HeightMult, c));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(Loc.Text("bg_msg_016") + e);
            }
        }

        /// <summary>
        /// Destroying the root also destroys every child instance; resetting s_gcSpawned lets the
        /// next poll rebuild.
        /// </summary>
        static void ClearGroundcover()
        {
            if (s_gcRoot != null)
            {
                UnityEngine.Object.Destroy(s_gcRoot);
                s_gcRoot = null;
            }
            s_gcSpawned = false;
            Plugin.Log.LogInfo(Loc.Format("bg_msg_017", s_gcCount));
        }

        // ---------- Drifts ----------

        public static void OnDomeStateChanged(ShieldGeneratorBiomeChanger dome, bool biomeChanged)
        {
            // Client part: the single shared layer is cleared on any biome change or when this
            // dome stops qualifying, whichever dome the layer was built for. The next
            // UpdateGroundcover poll rebuilds it.
            if (biomeChanged || !dome.DomeActive || dome.SelectedBiome != Heightmap.Biome.DeepNorth)
            {
                if (s_gcSpawned) ClearGroundcover();
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            // A dome that is disabled, inactive or not Deep North loses its drifts and its pending
            // entry.
            if (!Enabled || !dome.DomeActive || dome.SelectedBiome != Heightmap.Biome.DeepNorth)
            {
                ClearDrifts(dome);
                return;
            }
            // A biome change clears old drifts and unmarks the key, so IsSpawned is false and
            // EnsureSpawned runs again.
            if (biomeChanged) ClearDrifts(dome);
            if (IsSpawned(dome)) return;
            if (!EnsureSpawned(dome)) s_pendingSpawn.Add(dome);
        }

        public static void OnDomeDestroyed(ShieldGeneratorBiomeChanger dome)
        {
            // Destroying any dome clears the shared groundcover; the next poll rebuilds it for a
            // remaining Deep North dome.
            if (s_gcSpawned) ClearGroundcover();
            ClearDrifts(dome);
        }

        static bool EnsureSpawned(ShieldGeneratorBiomeChanger dome)
        {
            // With drift objects disabled, only the groundcover is used and
            // any previously spawned drifts of this dome are removed.
            if (s_prefabFailed) { MarkSpawned(dome); return true; }
            if (!kSpawnDriftObjects)
            {
                if (CountOwned(dome) > 0) ClearDrifts(dome);
                MarkSpawned(dome);
                return true;
            }
            // Returning false makes callers queue the dome, so it is retried once the key is set
            // and the radius has settled.
            if (dome.DomeKey == 0L || !dome.RadiusSettled) return false;
            // Drifts already tagged with this key, such as persisted ones, are kept and the dome
            // is only marked, so no duplicates are spawned.
            if (CountOwned(dome) > 0) { MarkSpawned(dome); return true; }
            return TrySpawnDrifts(dome);
        }

        static bool TrySpawnDrifts(ShieldGeneratorBiomeChanger dome)
        {
            // Every false return leaves the dome for UpdatePending to retry.
            if (s_prefabFailed || s_driftPrefab == null) return false;
            if (ZoneSystem.instance == null || ZNetScene.instance == null || WorldGenerator.instance == null)
                return false;

            Vector3 c = dome.DomeCenter;
            // The radius is at least 2, so spawnRadius stays positive (0.8 for a tiny dome).
            float r = Mathf.Max(2f, dome.DomeTargetRadius);
            long key = dome.DomeKey;
            if (key == 0L) return false;

            // All zones covering the dome must be loaded
            var zc = ZoneSystem.GetZone(c);
            // Zones are 64 units wide, and r + 32 adds half a zone of margin. For r = 40, span is
            // ceil(72 / 64) = 2, so a 5 by 5 block of zones around the centre must be loaded.
            int span = Mathf.CeilToInt((r + 32f) / 64f);
            for (int dz = -span; dz <= span; dz++)
                for (int dx = -span; dx <= span; dx++)
                    if (!ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZonePos(new Vector2s(zc.x + dx, zc.y + dz))))
                        return false;

            // Deterministic placement per world seed, dome position and dome key.
            int seed = WorldGenerator.instance.GetSeed() + (int)(c.x * 4271f)
                       + (int)(c.z * 9187f) ^ (int)(key & 0x7fffffff);
            // The seed above is (world seed + scaled X + scaled Z) XOR key bits, since + binds
            // tighter than ^. The global Random state is saved here and restored afterwards.
            var prevState = UnityEngine.Random.state;
            UnityEngine.Random.InitState(seed);
            // About 0.012 drifts per square unit, clamped to 8..90; r = 20 gives round(15.08) =
            // 15.
            int count = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * r * r * 0.012f), 8, 90);

            Vector3 genPos = dome.transform.position;
            float spawnRadius = r - 1.2f; // stay inside the dome edge
            float slopeCos = Mathf.Cos(MaxSlopeDeg * Mathf.Deg2Rad);

            var taken = new List<Vector3>();
            int spawned = 0;
            int attempts = 0;
            // Ten draws per wanted drift cap the loop when the area is crowded, steep or blocked.
            int maxAttempts = count * 10;

            while (spawned < count && attempts < maxAttempts)
            {
                attempts++;
                Vector2 polar = UnityEngine.Random.insideUnitCircle * spawnRadius;
                Vector3 pos = new Vector3(c.x + polar.x, 0f, c.z + polar.y);

                if (Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(genPos.x, genPos.z))
                    < GeneratorClearMargin) continue;

                bool nearOther = false;
                for (int i = 0; i < taken.Count; i++)
                {
                    float dsx = pos.x - taken[i].x, dsz = pos.z - taken[i].z;
                    if (dsx * dsx + dsz * dsz < MinSpacing * MinSpacing) { nearOther = true; break; }
                }
                if (nearOther) continue;

                // Ground height and slope; skip blocked areas.
                Vector3 normal;
                Heightmap.Biome sBiome;
                Heightmap.BiomeArea sArea;
                Heightmap sHmap;
                ZoneSystem.instance.GetGroundData(ref pos, out normal, out sBiome, out sArea, out sHmap);
                if (normal.y < slopeCos) continue;
                if (ZoneSystem.instance.IsBlocked(pos)) continue;

                var players = Player.GetAllPlayers();
                bool tooClose = false;
                if (players != null)
                {
                    for (int i = 0; i < players.Count; i++)
                    {
                        var pl = players[i];
                        if (pl == null || pl.IsDead()) continue;
                        float pdx = pos.x - pl.transform.position.x, pdz = pos.z - pl.transform.position.z;
                        if (pdx * pdx + pdz * pdz < PlayerClearMargin * PlayerClearMargin) { tooClose = true; break; }
                    }
                }
                if (tooClose) continue;

                float sizeX = UnityEngine.Random.Range(1.4f, 2.8f);
                float sizeZ = UnityEngine.Random.Range(1.4f, 2.8f);
                float height = UnityEngine.Random.Range(0.55f, 1.1f);
                float rotY = UnityEngine.Random.Range(0f, 360f);
                pos.y -= 0.15f; // sink into the ground
                // Instantiating the inactive prefab yields an inactive copy, hence the SetActive
                // call.
                var go = UnityEngine.Object.Instantiate(s_driftPrefab, pos, Quaternion.Euler(0f, rotY, 0f));
                go.SetActive(true);
                var view = go.GetComponent<ZNetView>();
                if (view != null)
                {
                    view.SetLocalScale(new Vector3(sizeX, height, sizeZ)); // scale is stored in the ZDO
                    var z = view.GetZDO();                                 // tag the drift with its owning dome
                    if (z != null)
                    {
                        z.Set(kTag, 1);
                        z.Set(kDome, key);
                    }
                }
                else
                {
                    // Without a ZNetView the drift is only scaled locally and gets no ZDO tag, so
                    // CountOwned and ClearDrifts cannot find it.
                    go.transform.localScale = new Vector3(sizeX, height, sizeZ);
                }
                taken.Add(pos);
                spawned++;
            }

            UnityEngine.Random.state = prevState; // restore global random state
            // The dome is marked even when fewer than count drifts, or none, were placed, so it is
            // not retried.
            MarkSpawned(dome);
            Plugin.Log?.LogInfo(Loc.Format("bg_msg_018", spawned, c));
            return true;
        }

        static void ClearDrifts(ShieldGeneratorBiomeChanger dome)
        {
            // Unmarking and unqueueing happen on every peer; the ZDO removal below is server only.
            if (dome.DomeKey != 0L) s_spawnedKeys.Remove(dome.DomeKey);
            s_pendingSpawn.RemoveAll(x => x == dome);
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZDOMan.instance == null || ZNetScene.instance == null || dome.DomeKey == 0L) return;
            var list = new List<ZDO>();
            // The 8-unit margin, rounded up to whole 64-unit zones by CollectSectorZdos, covers
            // drifts near the dome edge.
            CollectSectorZdos(dome.DomeCenter, dome.EffectiveRadius + 8f, list);
            long key = dome.DomeKey;
            int destroyed = 0;
            foreach (var z in list)
            {
                if (z.GetInt(kTag, 0) != 1 || z.GetLong(kDome, 0L) != key) continue;
                // A loaded drift is destroyed through the scene. A drift with no instance has its
                // ZDO destroyed directly, so unloaded drifts are removed too.
                var go = ZNetScene.instance.FindInstance(z.m_uid);
                if (go != null) ZNetScene.instance.Destroy(go);
                else ZDOMan.instance.DestroyZDO(z);
                destroyed++;
            }
            if (destroyed > 0)
                Plugin.Log?.LogInfo(
                    Loc.Format("bg_msg_019", destroyed, key));
        }

        static bool IsSpawned(ShieldGeneratorBiomeChanger dome)
        {
            // A zero key never counts as spawned.
            return dome.DomeKey != 0L && s_spawnedKeys.Contains(dome.DomeKey);
        }

        static void MarkSpawned(ShieldGeneratorBiomeChanger dome)
        {
            // A zero key is not recorded, so such a dome is evaluated again on the next call.
            if (dome.DomeKey != 0L) s_spawnedKeys.Add(dome.DomeKey);
        }

        static int CountOwned(ShieldGeneratorBiomeChanger dome)
        {
            // Returns 0 when the managers are missing or the key is 0, and EnsureSpawned treats
            // that as no drifts.
            if (ZDOMan.instance == null || ZoneSystem.instance == null || dome.DomeKey == 0L)
                return 0;
            var list = new List<ZDO>();
            CollectSectorZdos(dome.DomeCenter, dome.EffectiveRadius + 8f, list);
            long key = dome.DomeKey;
            int n = 0;
            foreach (var z in list)
                if (z.GetInt(kTag, 0) == 1 && z.GetLong(kDome, 0L) == key) n++;
            return n;
        }

        static void CollectSectorZdos(Vector3 center, float radius, List<ZDO> result)
        {
            var zc = ZoneSystem.GetZone(center);
            // Scans a square of (2 * span + 1)² zones around the centre's zone and appends results
            // from all of them to one list. A radius of 48 gives span 1, a 3 by 3 block.
            int span = Mathf.CeilToInt(radius / 64f);
            for (int dz = -span; dz <= span; dz++)
                for (int dx = -span; dx <= span; dx++)
                    ZDOMan.instance.FindSectorObjects(new Vector2s(zc.x + dx, zc.y + dz),
                        SimulationDistance.OriginalDistance, result, null);
        }

        // ---------- Prefab ----------

        static void BuildPrefab()
        {
            // The prefab is built at most once; a recorded failure is never retried.
            if (s_driftPrefab != null || s_prefabFailed) return;
            try
            {
                var go = new GameObject(PrefabName);
                // The template stays inactive and survives scene loads; instances are activated
                // after Instantiate.
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                // A fixed seed means every drift shares one mesh; variety comes only from
                // per-drift scale and rotation.
                var mesh = BuildDriftMesh(9137);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = CreateSnowMaterial();
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
                int layer = LayerMask.NameToLayer("static_solid");
                if (layer >= 0) go.layer = layer;
                var view = go.AddComponent<ZNetView>();
                // Persistent ZDOs stay with the world after their zone unloads, so CountOwned can
                // still find these drifts later.
                view.m_persistent = true;
                s_driftPrefab = go;
                Plugin.Log.LogInfo(
                    Loc.Text("bg_msg_020")
                    + go.GetComponent<MeshRenderer>().sharedMaterial.shader.name);
            }
            catch (Exception e)
            {
                s_prefabFailed = true;
                Plugin.Log.LogError(Loc.Text("bg_msg_021") + e);
            }
        }

        internal static void RegisterToScene(ZNetScene scene)
        {
            if (!kSpawnDriftObjects) return; // drift objects disabled
            if (scene == null || scene.m_prefabs == null) return;
            if (s_driftPrefab == null) BuildPrefab();
            if (s_driftPrefab == null) return;
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                var p = scene.m_prefabs[i];
                // Stops if the prefab is already registered, either by reference or by name.
                if (p == s_driftPrefab || (p != null && p.name == PrefabName)) return;
            }
            scene.m_prefabs.Add(s_driftPrefab);
        }

        static Mesh BuildDriftMesh(int seed)
        {
            // Seed-derived offsets shift every Perlin lookup, so the same seed always builds the
            // same mesh.
            float ox = seed * 0.137f, oz = seed * 0.719f;
            const int rings = 8;
            const int slices = 22;
            // Vertex 0 is the apex, and ring j, slice i sits at index 1 + (j - 1) * slices + i.
            // This gives 1 + 8 * 22 = 177 vertices.
            var verts = new List<Vector3>(1 + rings * slices);
            var colors = new List<Color>(1 + rings * slices);
            var tris = new List<int>(3 * slices * (rings + 1));

            float peak = Mathf.PerlinNoise(ox + 3.1f, oz + 7.7f);
            verts.Add(new Vector3(0f, 0.5f + 0.18f * peak, 0f));
            colors.Add(Color.white);

            for (int j = 1; j <= rings; j++)
            {
                float t = (float)j / rings;
                for (int i = 0; i < slices; i++)
                {
                    float a = (float)i / slices * Mathf.PI * 2f;
                    float cx = Mathf.Cos(a) * t;
                    float cz = Mathf.Sin(a) * t;
                    float n = Mathf.PerlinNoise(cx * 1.9f + ox, cz * 1.9f + oz);
                    // The falloff term is 0 at t = 1, so the outer ring lies on y = 0. Inner rings
                    // get a noisy hump of roughly 0.36 to 0.66 times the falloff.
                    float rawY = (0.36f + 0.30f * n) * Mathf.Pow(1f - t * t, 0.85f);
                    // Radius jitter of up to ±12% makes the outline irregular.
                    float noisyR = 1f + 0.12f * (Mathf.PerlinNoise(cx * 3.3f + ox + 11f, cz * 3.3f + oz + 5f) - 0.5f) * 2f;
                    verts.Add(new Vector3(cx * noisyR, rawY, cz * noisyR));
                    // Vertices are tinted from blue-grey at ground level towards white, reaching
                    // full white at rawY of 0.625 and above.
                    colors.Add(Color.Lerp(new Color(0.86f, 0.89f, 0.95f), Color.white, Mathf.Clamp01(rawY * 1.6f)));
                }
            }
            // Fan from the apex to ring 1, one triangle per slice.
            for (int i = 0; i < slices; i++)
            {
                tris.Add(0);
                tris.Add(1 + (i + 1) % slices);
                tris.Add(1 + i);
            }
            // Each quad between ring j and ring j + 1 is split into two triangles; the modulo by
            // slices closes each ring.
            for (int j = 1; j < rings; j++)
            {
                int lo = 1 + (j - 1) * slices;
                int hi = 1 + j * slices;
                for (int i = 0; i < slices; i++)
                {
                    int i2 = (i + 1) % slices;
                    tris.Add(lo + i); tris.Add(lo + i2); tris.Add(hi + i);
                    tris.Add(lo + i2); tris.Add(hi + i2); tris.Add(hi + i);
                }
            }
            var mesh = new Mesh { name = "___BiomeGen snowdrift mesh" };
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        internal static Material CreateSnowMaterial()
        {
            // The first shader found in this order is used.
            var shader = Shader.Find("Custom/Piece")
                         ?? Shader.Find("Custom/LitTwosided")
                         ?? Shader.Find("Custom/Creature")
                         ?? Shader.Find("Standard");
            // Callers wrap this in try/catch: SpawnGroundcover and BuildPrefab log the exception,
            // and BuildPrefab also marks the prefab as failed.
            if (shader == null)
                throw new InvalidOperationException(Loc.Text("bg_msg_022"));

            var m = new Material(shader);
            var snowColor = new Color(0.80f, 0.85f, 0.95f);
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", snowColor);
            if (m.HasProperty("_MainTex"))
            {
                // A 2x2 solid texture gives shaders that sample _MainTex a snow tint instead of
                // their default texture.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                var pixels = new Color32[4];
                for (int i = 0; i < 4; i++)
                    pixels[i] = new Color32(210, 220, 240, 255);
                tex.SetPixels32(pixels);
                tex.Apply();
                tex.wrapMode = TextureWrapMode.Repeat;
                m.SetTexture("_MainTex", tex);
            }
            return m;
        }
    }
}
