/*
 * Places native game locations inside each biome dome, keeps a per-dome record of what it spawned,
 * and removes those objects again when the dome is cleared or changed. The record lives in a Work
 * object keyed by the dome key and is saved as bytes on the dome's ZDO, with a copy on every
 * anchor object, so cleanup can resume without the dome. Population is incremental: Update or a
 * caller runs TryPopulate, which tries at most one candidate per frame and takes a slot from
 * DomeWorkBudget. Spawned objects are captured through DomeLocationContext.Current while the
 * native spawn or a spawner scope runs. All caches are discarded when the ZNet UID changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace BiomeGenerator;

internal static class DomeLocations {
    /// <summary>
    /// Stored on spawned ZDOs as the owning dome key; ResumeCleanup, BeginSpawnerScope and Save
    /// match objects to a Work by this value.
    /// </summary>
    internal const string ObjectKey = "biomegen_location_dome";
    /// <summary>
    /// Set to 1 on spawned objects that carry a LocationProxy; only those ZDOs receive a copy of
    /// the archive in Save.
    /// </summary>
    private const string AnchorKey = "biomegen_location_anchor";
    /// <summary>
    /// ZDO key holding the encoded DomeLocationArchive, on both the dome ZDO and the anchor ZDOs.
    /// </summary>
    private const string ArchiveKey = "biomegen_locations_v1";

    /// <summary>
    /// Work per dome key for the current session; an entry may have no dome when ResumeCleanup
    /// rebuilds it from an anchor.
    /// </summary>
    private static readonly Dictionary<long, Work> Works = new();
    /// <summary>
    /// Object ids seen by ResumeCleanup before their dome's Work existed; Get merges them into the
    /// archive and drops the entry.
    /// </summary>
    private static readonly Dictionary<long, HashSet<ZDOID>> PendingObjects = new();
    /// <summary>
    /// Shared overlap buffer for TryPlace; it only grows, doubling up to 8192.
    /// </summary>
    private static Collider[] Obstacles = new Collider[256];
    private static readonly int PieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid");
    /// <summary>
    /// Bound once by reflection to the game's non-public ZoneSystem.SpawnLocation, so SpawnNative
    /// can run the native spawn with its own position, rotation and seed.
    /// </summary>
    private static readonly Func<ZoneSystem, ZoneSystem.ZoneLocation, int, Vector3, Quaternion, ZoneSystem.SpawnMode, List<GameObject>, bool, GameObject> Spawn = AccessTools.MethodDelegate<Func<ZoneSystem, ZoneSystem.ZoneLocation, int, Vector3, Quaternion, ZoneSystem.SpawnMode, List<GameObject>, bool, GameObject>>(AccessTools.Method(typeof(ZoneSystem), "SpawnLocation"));
    internal static ConfigEntry<bool> Enabled;
    /// <summary>
    /// ZNet UID the caches belong to; compared in CheckSession.
    /// </summary>
    private static long Session;
    /// <summary>
    /// Time.time before which Update does nothing.
    /// </summary>
    private static float NextUpdate;

    /// <summary>
    /// Every entry point calls this before using a cache, so Work, pending ids and asset holds from
    /// another session are never reused.
    /// </summary>
    private static void CheckSession() {
        long uid = ZNet.GetUID();
        if (Session == uid) return;
        DomeLocationAssets.Clear();
        Works.Clear();
        PendingObjects.Clear();
        Session = uid;
    }

    /// <summary>
    /// Returns the cached Work or loads it from the dome's ZDO; returns null only when there is no
    /// cached Work and the dome has no ZDO yet. On a cache hit the dome and ZDO are refreshed,
    /// because they can be new objects for the same key.
    /// </summary>
    private static Work Get(ShieldGeneratorBiomeChanger dome) {
        CheckSession();
        if (Works.TryGetValue(dome.DomeKey, out Work existing)) {
            existing.Dome = dome;
            existing.Storage = dome.GetComponent<ZNetView>()?.GetZDO();
            return existing;
        }
        ZDO storage = dome.GetComponent<ZNetView>()?.GetZDO();
        if (storage is null) return null;
        Work work = new() {
            Dome = dome,
            Key = dome.DomeKey,
            Storage = storage,
            Data = DomeLocationArchive.Decode(storage.GetByteArray(ArchiveKey))
        };
        // The saved clearing flag is copied so an interrupted clear continues after reload instead
        // of populating.
        work.Clearing = work.Data.Clearing;
        Works[dome.DomeKey] = work;
        // Ids reported before this Work existed are added without duplicates and saved right away,
        // so they are kept on the dome's ZDO.
        if (PendingObjects.TryGetValue(dome.DomeKey, out HashSet<ZDOID> pending)) {
            foreach (ZDOID id in pending) {
                if (work.Data.Entities.Exists(x => x.User == id.UserID && x.Id == id.ID)) continue;
                work.Data.Entities.Add(new DomeLocationArchive.Entity { User = id.UserID, Id = id.ID });
            }
            PendingObjects.Remove(dome.DomeKey);
            Save(work);
        }
        return work;
    }

    /// <summary>
    /// Writes the same bytes to the dome ZDO and to each listed anchor that still carries this key,
    /// taking ownership first. A Work rebuilt by ResumeCleanup has no Storage, so only anchors are
    /// written.
    /// </summary>
    private static void Save(Work work) {
        byte[] bytes = work.Data.Encode();
        if (work.Storage is not null && work.Storage.IsValid()) {
            work.Storage.SetOwner(ZNet.GetUID());
            work.Storage.Set(ArchiveKey, bytes);
        }
        // Entities whose ZDO is gone, belongs to another key, or is not an anchor are skipped.
        foreach (DomeLocationArchive.Entity entity in work.Data.Entities) {
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(entity.User, entity.Id));
            if (zdo is not null && zdo.GetLong(ObjectKey) == work.Key && zdo.GetInt(AnchorKey) == 1) {
                zdo.SetOwner(ZNet.GetUID());
                zdo.Set(ArchiveKey, bytes);
            }
        }
    }

    /// <summary>
    /// Returns true only once population is complete; callers poll it. On true it appends each site
    /// as a circle (center, radius) to occupied.
    /// </summary>
    internal static bool TryPopulate(ShieldGeneratorBiomeChanger dome, List<(Vector3 Center, float Radius)> occupied) {
        Work work = Get(dome);
        // A clearing dome is never populated until TryClear has reset the archive.
        if (work is null || work.Clearing) return false;
        if (!work.Data.Complete) {
            // With the option off, the dome is marked complete with no sites, so it is not tried
            // again until NeedsRefresh forces a clear.
            if (Enabled is null || Enabled.Value) {
                if (work.Candidates is null) BuildCandidates(work);
                // Limits work to one call per frame even when Update and another caller both run
                // in the same frame.
                if (work.LastPopulateFrame == Time.frameCount) return false;
                work.LastPopulateFrame = Time.frameCount;
                int processed = 0;
                // Yields 1 while candidates remain and 0 at the end, so at most one candidate is
                // examined per call.
                int batch = Math.Min(1, work.Candidates.Count - work.Index);
                while (work.Index < work.Candidates.Count && processed++ < batch) {
                    if (!DomeWorkBudget.Take()) return false;
                    // Sites are split by their Interior flag: surface sites use SurfaceBudget,
                    // dungeon sites use DungeonLimit. When both are met the cursor jumps to the
                    // end and the remaining candidates are dropped.
                    int surfaceSites = work.Data.Sites.FindAll(x => !x.Interior).Count;
                    int dungeonSites = work.Data.Sites.Count - surfaceSites;
                    if (surfaceSites >= DomeLocationPolicy.SurfaceBudget(dome.DomeTargetRadius) && dungeonSites >= work.DungeonLimit) {
                        work.Index = work.Candidates.Count;
                        break;
                    }
                    ZoneSystem.ZoneLocation candidate = work.Candidates[work.Index];
                    bool dungeon = candidate.m_interiorRadius > 0f;
                    int sites = work.Data.Sites.FindAll(x => x.Interior == dungeon).Count;
                    int limit = dungeon ? work.DungeonLimit : DomeLocationPolicy.SurfaceBudget(dome.DomeTargetRadius);
                    if (sites >= limit) {
                        work.Index++;
                        continue;
                    }
                    // An asset not loaded yet is moved to the end of the list without advancing
                    // Index, so the next candidate moves into this slot. After 20 seconds from the
                    // first wait it is logged and skipped.
                    if (!DomeLocationAssets.Ready(candidate, dome.DomeKey)) {
                        // The wait start is recorded once per candidate; a later rotation does not
                        // reset it.
                        if (!work.Waiting.TryGetValue(candidate, out float started)) work.Waiting[candidate] = started = Time.time;
                        if (Time.time - started < 20f) {
                            work.Candidates.RemoveAt(work.Index);
                            work.Candidates.Add(candidate);
                        } else {
                            Plugin.Log?.LogWarning(Loc.Text("bg_msg_051") + candidate.m_prefab.Name + ": " + DomeLocationAssets.Pending(candidate));
                            work.Index++;
                        }
                        continue;
                    }
                    // Index advances before placement, so a candidate that finds no spot is not
                    // retried.
                    work.Index++;
                    if (TryPlace(work, candidate)) Save(work);
                }
                // Candidates remain, so the caller has to poll again.
                if (work.Index < work.Candidates.Count) return false;
                Plugin.Log?.LogInfo(Loc.Format("bg_msg_052", dome.SelectedBiome, work.Data.Sites.Count, work.Data.Entities.Count, dome.DomeTargetRadius));
            }
            // Complete is saved and the asset holds for this dome are released; later calls only
            // report the sites.
            work.Data.Complete = true;
            Save(work);
            DomeLocationAssets.Release(dome.DomeKey);
        }
        if (occupied is not null) {
            foreach (DomeLocationArchive.Site site in work.Data.Sites) occupied.Add((new Vector3(site.X, site.Y, site.Z), site.Radius));
        }
        return true;
    }

    /// <summary>
    /// Fills the archive header and the ordered candidate list. The draw order on work.Random
    /// (dungeon limit first, then the shuffle, then TryPlace) fixes the layout for a given seed,
    /// and Prewarm depends on getting the same order.
    /// </summary>
    private static void BuildCandidates(Work work) {
        ShieldGeneratorBiomeChanger dome = work.Dome;
        work.Data.Biome = (int)dome.SelectedBiome;
        work.Data.Revision = dome.LandscapeRevision;
        work.Data.Radius = dome.DomeTargetRadius;
        // The seed depends only on the world seed, dome center x/z, biome and landscape revision,
        // so the same dome rebuilds the same candidate order.
        int seed = LandscapeDistribution.Seed(WorldGenerator.instance.GetSeed(), dome.DomeCenter.x, dome.DomeCenter.z, (int)dome.SelectedBiome ^ 0x6c1, dome.LandscapeRevision);
        work.Random = new Random(seed);
        work.DungeonLimit = DomeLocationPolicy.DungeonBudget(dome.DomeTargetRadius, (int)dome.SelectedBiome, work.Random.NextDouble());
        work.Candidates = new List<ZoneSystem.ZoneLocation>();
        foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations) {
            // Skips disabled or invalid entries, alt-biome variants, other biomes, locations
            // policy rejects, and any whose exterior radius plus 5 exceeds the dome radius, e.g.
            // radius 40 rejects an exterior radius above 35.
            if (location is null || !location.m_enable || !location.m_prefab.IsValid || location.AltBiomeParent is not null || (location.m_biome & dome.SelectedBiome) == 0 || location.m_exteriorRadius + 5f > dome.DomeTargetRadius || !DomeLocationPolicy.Allowed(location.m_prefab.Name, location.m_unique)) continue;
            // Dungeons are not considered at all when the drawn dungeon limit is zero.
            if (location.m_interiorRadius > 0f && work.DungeonLimit == 0) continue;
            work.Candidates.Add(location);
        }
        // Fisher–Yates shuffle driven by the seeded generator.
        for (int i = work.Candidates.Count - 1; i > 0; i--) {
            int j = work.Random.Next(i + 1);
            (work.Candidates[i], work.Candidates[j]) = (work.Candidates[j], work.Candidates[i]);
        }
        // Stable partition: dungeons and exteriors of radius 15 or more come first, keeping their
        // shuffled order, so large footprints take space before small ones fill it.
        List<ZoneSystem.ZoneLocation> ordered = new();
        foreach (ZoneSystem.ZoneLocation location in work.Candidates) {
            if (location.m_interiorRadius > 0f || location.m_exteriorRadius >= 15f) ordered.Add(location);
        }
        foreach (ZoneSystem.ZoneLocation location in work.Candidates) {
            if (location.m_interiorRadius <= 0f && location.m_exteriorRadius < 15f) ordered.Add(location);
        }
        work.Candidates = ordered;
    }

    /// <summary>
    /// Tries up to 80 random points for one location; returns true after a successful spawn. A
    /// point is rejected on missing height, water level, another dome or location, a zone already
    /// holding an interior, uneven ground, a dome-boundary misfit, closeness to the dome object,
    /// earlier sites or players, or blocking colliders.
    /// </summary>
    private static bool TryPlace(Work work, ZoneSystem.ZoneLocation location) {
        ShieldGeneratorBiomeChanger dome = work.Dome;
        GameObject prefab = location.m_prefab.Asset;
        Location definition = prefab.GetComponent<Location>();
        if (definition == null) return false;
        Bounds bounds = ExteriorBounds(prefab, definition);
        // Footprint covers the bounds' farthest XZ corner from the origin: center (2,0), extents
        // (5,3) gives far (7,3), magnitude about 7.62, which beats an exterior radius of 6.
        Vector2 far = new(Mathf.Abs(bounds.center.x) + bounds.extents.x, Mathf.Abs(bounds.center.z) + bounds.extents.z);
        float footprint = Mathf.Max(location.m_exteriorRadius, far.magnitude);
        bool interior = location.m_interiorRadius > 0f;
        // Locations with a dungeon generator and no custom interior transform are placed at the
        // zone center, and their bounds include the generator zone size.
        bool usesZoneOrigin = definition.m_generator != null && !definition.m_useCustomInteriorTransform;
        // With less than 4 metres to spare the location cannot fit, so no attempts are made.
        if (footprint + 4f > dome.DomeTargetRadius) return false;
        for (int attempt = 0; attempt < 80; attempt++) {
            // Samples inside radius minus footprint minus 1, at least 1, so the footprint starts
            // inside the dome.
            var (x, y) = LandscapeDistribution.Disk(work.Random, Mathf.Max(1f, dome.DomeTargetRadius - footprint - 1f));
            Vector3 point = dome.DomeCenter + new Vector3(x, 0f, y);
            // Snapping to the zone center can move the point away from the sample, so the in-dome
            // check below still matters.
            if (usesZoneOrigin) point = ZoneSystem.GetZonePos(ZoneSystem.GetZone(point));
            if (!Heightmap.GetHeight(point, out float surface)) continue;
            point.y = surface;
            // Water-snapped locations need ground at or below 30 and sit at height 30; others need
            // ground at 29 or higher.
            if (location.m_snapToWater) {
                if (surface > 30f) continue;
                point.y = 30f;
            } else if (surface < 29f) continue;
            // The point must resolve to this dome, not an overlapping one, and must not fall
            // inside an existing location.
            if (ShieldGeneratorBiomeChanger.FindDome(point) != dome || Location.IsInsideLocation(point, footprint)) continue;
            // Only one interior per zone, counting both native zone locations and this dome's own
            // interiors.
            if (interior && (ZoneSystem.instance.ZoneHasLocation(point) || HasInteriorInZone(point, work.Data))) continue;
            float min = surface;
            float max = surface;
            bool tileSamplesLoaded = true;
            // Twelve samples, 30 degrees apart, on a ring at 0.7 of the footprint; an unloaded
            // heightmap tile rejects the point.
            for (int sample = 0; sample < 12; sample++) {
                float angle = sample * Mathf.PI / 6f;
                if (!Heightmap.GetHeight(point + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * footprint * 0.7f, out float sampled)) {
                    tileSamplesLoaded = false;
                    break;
                }
                min = Mathf.Min(min, sampled);
                max = Mathf.Max(max, sampled);
            }
            // Allowed rise is the location's max terrain delta clamped to 1.5–6, e.g. a delta of
            // 10 allows only 6.
            if (!tileSamplesLoaded || max - min > Mathf.Clamp(location.m_maxTerrainDelta, 1.5f, 6f)) continue;
            // Random rotation picks one of 16 steps of 22.5 degrees.
            Quaternion rotation = Quaternion.Euler(0f, location.m_randomRotation ? work.Random.Next(16) * 22.5f : 0f, 0f);
            // The yaw follows the downhill direction from one-metre height differences and is
            // rounded to 22.5 degrees; a flat point keeps the random rotation.
            if (location.m_slopeRotation && Heightmap.GetHeight(point + Vector3.right, out float right) && Heightmap.GetHeight(point + Vector3.forward, out float forward)) {
                Vector3 slope = new(surface - right, 0f, surface - forward);
                if (slope.sqrMagnitude > 0.0001f) {
                    float yaw = Mathf.Round(Quaternion.LookRotation(slope).eulerAngles.y / 22.5f) * 22.5f;
                    rotation = Quaternion.Euler(0f, yaw, 0f);
                }
            }
            if (!DomePlacementGeometry.Fits(bounds, point, rotation, 1f, dome.DomeCenter, dome.DomeTargetRadius - 0.5f, false)) continue;
            Bounds reservation = DomeLandscape.TransformBounds(bounds, Matrix4x4.TRS(point, rotation, Vector3.one));
            // Reservation is the world-space AABB of the rotated bounds; it must stay more than 4
            // m from the dome object (16 is the squared distance).
            if (reservation.SqrDistance(dome.transform.position) < 16f) continue;
            bool areaClear = true;
            foreach (DomeLocationArchive.Site placed in work.Data.Sites) {
                // Uses circle spacing: centers must be farther apart than both footprints plus 3
                // m.
                if (Vector2.Distance(new Vector2(point.x, point.z), new Vector2(placed.X, placed.Z)) < footprint + placed.Radius + 3f) {
                    areaClear = false;
                    break;
                }
            }
            if (!areaClear) continue;
            foreach (Player player in Player.GetAllPlayers()) {
                // Players within 3 m of the reservation block the point.
                if (player != null && reservation.SqrDistance(player.transform.position) < 9f) {
                    areaClear = false;
                    break;
                }
            }
            if (!areaClear) continue;
            // The box is padded by 1 m. If the buffer comes back full, it is doubled and the query
            // repeated; a count still equal to the length at 8192 rejects the point below, since
            // colliders may have been missed.
            int count = Physics.OverlapBoxNonAlloc(reservation.center, reservation.extents + Vector3.one, Obstacles, Quaternion.identity, PieceMask);
            // Terrain colliders and generated vegetation that BiomeVegetation may replace do not
            // count as obstacles; triggers are ignored.
            while (count == Obstacles.Length && Obstacles.Length < 8192) {
                Obstacles = new Collider[Obstacles.Length * 2];
                count = Physics.OverlapBoxNonAlloc(reservation.center, reservation.extents + Vector3.one, Obstacles, Quaternion.identity, PieceMask);
            }
            for (int i = 0; i < count; i++) {
                if (Obstacles[i] != null && !Obstacles[i].isTrigger && Obstacles[i].GetComponentInParent<Heightmap>() == null && !BiomeVegetation.IsReplaceableGenerated(Obstacles[i].GetComponentInParent<ZNetView>(), dome.DomeKey)) {
                    areaClear = false;
                    break;
                }
            }
            // ClearGeneratedArea runs last, only once the point has passed every other check.
            if (!areaClear || count == Obstacles.Length || !BiomeVegetation.ClearGeneratedArea(dome, reservation)) continue;
            DomeLocationArchive.Site site = new() { Name = location.m_prefab.Name, X = point.x, Y = point.y, Z = point.z, Radius = footprint, Interior = interior };
            // The site is recorded before spawning, so the Save inside SpawnNative already
            // includes it.
            work.Data.Sites.Add(site);
            work.Reservations.Add(reservation);
            try {
                SpawnNative(work, location, point, rotation);
            } catch (Exception ex) {
                Plugin.Log?.LogError(Loc.Text("bg_msg_053") + site.Name + Loc.Text("bg_msg_054") + ex);
                work.Data.Sites.Remove(site);
                work.Reservations.Remove(reservation);
                Save(work);
                return false;
            }
            Plugin.Log?.LogInfo(Loc.Format("bg_msg_055", site.Name, point, footprint));
            return true;
        }
        return false;
    }

    private static bool HasInteriorInZone(Vector3 point, DomeLocationArchive data) {
        return DomeLocationCleanup.InteriorInZone(point, data);
    }

    /// <summary>
    /// Builds the prefab-local bounds of the exterior from renderers (not particles) and solid
    /// colliders, leaving out everything under the interior transform.
    /// </summary>
    private static Bounds ExteriorBounds(GameObject prefab, Location definition) {
        Bounds bounds = default;
        bool found = false;
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
            if (renderer is ParticleSystemRenderer) continue;
            if (definition.m_interiorTransform != null && renderer.transform.IsChildOf(definition.m_interiorTransform)) continue;
            Matrix4x4 matrix = prefab.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            Bounds box = DomeLandscape.TransformBounds(renderer.localBounds, matrix);
            // Boxes centered more than 1000 units above or below the prefab origin are ignored.
            if (Mathf.Abs(box.center.y) > 1000f) continue;
            if (!found) { bounds = box; found = true; } else bounds.Encapsulate(box);
        }
        foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) {
            if (collider.isTrigger) continue;
            if (definition.m_interiorTransform != null && collider.transform.IsChildOf(definition.m_interiorTransform)) continue;
            // Collider shapes become local boxes; a capsule is treated as a cube whose side is the
            // larger of its height and diameter.
            Bounds? local = collider switch {
                BoxCollider boxCollider => new Bounds(boxCollider.center, boxCollider.size),
                SphereCollider sphere => new Bounds(sphere.center, Vector3.one * sphere.radius * 2f),
                CapsuleCollider capsule => new Bounds(capsule.center, Vector3.one * Mathf.Max(capsule.height, capsule.radius * 2f)),
                MeshCollider meshCollider when meshCollider.sharedMesh != null => meshCollider.sharedMesh.bounds,
                _ => null
            };
            if (local is null) continue;
            Matrix4x4 matrix = prefab.transform.worldToLocalMatrix * collider.transform.localToWorldMatrix;
            Bounds box = DomeLandscape.TransformBounds(local.Value, matrix);
            if (Mathf.Abs(box.center.y) > 1000f) continue;
            if (!found) { bounds = box; found = true; } else bounds.Encapsulate(box);
        }
        // With nothing measurable, the fallback is a box as wide as the exterior radius diameter
        // and 4 high, resting on the origin.
        if (!found) bounds = new Bounds(Vector3.up * 2f, new Vector3(definition.m_exteriorRadius * 2f, 4f, definition.m_exteriorRadius * 2f));
        // Zone-origin locations also cover the generator's zone size around the origin.
        if (definition.m_generator != null && !definition.m_useCustomInteriorTransform) bounds.Encapsulate(new Bounds(Vector3.zero, definition.m_generator.m_zoneSize));
        return bounds;
    }

    /// <summary>
    /// Runs the native location spawn with the dome's biome and a capture context, then restores
    /// every piece of shared prefab and global state that the spawn changes.
    /// </summary>
    private static void SpawnNative(Work work, ZoneSystem.ZoneLocation location, Vector3 point, Quaternion rotation) {
        // The previous context is restored afterwards, so nested scopes keep their own capture
        // target.
        DomeLocationContext previous = DomeLocationContext.Current;
        DomeLocationContext context = new() { Dome = work.Dome, Biome = work.Dome.SelectedBiome, Capture = id => work.Data.Entities.Add(new DomeLocationArchive.Entity { User = id.UserID, Id = id.ID }) };
        GameObject prefab = location.m_prefab.Asset;
        Location definition = prefab.GetComponent<Location>();
        Vector3 position = prefab.transform.position;
        Heightmap.Biome biome = definition.m_biome;
        Quaternion rot = prefab.transform.rotation;
        Transform interior = definition.m_interiorTransform;
        Transform generator = definition.m_generator != null ? definition.m_generator.transform : null;
        Vector3 interiorPosition = interior != null ? interior.localPosition : Vector3.zero;
        Quaternion interiorRotation = interior != null ? interior.localRotation : Quaternion.identity;
        Vector3 generatorPosition = generator != null ? generator.localPosition : Vector3.zero;
        ZNetView[] views = prefab.GetComponentsInChildren<ZNetView>(true);
        bool[] active = new bool[views.Length];
        for (int i = 0; i < views.Length; i++) active[i] = views[i].gameObject.activeSelf;
        // Snapshot of global state: the random-damage flag and Unity's random state, both restored
        // in the inner finally.
        bool wear = WearNTear.m_randomInitialDamage;
        UnityEngine.Random.State state = UnityEngine.Random.state;
        DomeLocationContext.Current = context;
        // The prefab's own biome is temporarily swapped for the dome's biome and put back in the
        // finally.
        definition.m_biome = work.Dome.SelectedBiome;
        try {
            // The seed comes from work.Random, so a repeated build gives the same native spawn
            // inputs; SpawnMode.Full is used.
            Spawn(ZoneSystem.instance, location, work.Random.Next(), point, rotation, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false);
        } finally {
            // The nested finally restores the global flags, context and random state even if
            // resetting prefab components throws.
            try {
                foreach (RandomSpawn random in prefab.GetComponentsInChildren<RandomSpawn>(true)) random.Reset();
                foreach (RandomObject random in prefab.GetComponentsInChildren<RandomObject>(true)) random.Reset();
                for (int i = 0; i < views.Length; i++) views[i].gameObject.SetActive(active[i]);
                prefab.transform.SetPositionAndRotation(position, rot);
                if (interior != null) { interior.localPosition = interiorPosition; interior.localRotation = interiorRotation; }
                if (generator != null) generator.localPosition = generatorPosition;
            } finally {
            WearNTear.m_randomInitialDamage = wear;
            definition.m_biome = biome;
            DomeLocationContext.Current = previous;
            UnityEngine.Random.state = state;
            // context.Views holds the views created under this context; the ones with a
            // LocationProxy become anchors.
            foreach (ZNetView view in context.Views) {
                if (view != null && view.GetComponent<LocationProxy>() != null) view.GetZDO()?.Set(AnchorKey, 1);
            }
            foreach (ZNetView view in context.Views) {
                if (view != null) DomeLocationPresentation.Attach(view.gameObject);
            }
            Save(work);
            // With creature spawning off, captured characters other than players are destroyed
            // after saving; their ids stay in the archive.
            if (!work.Dome.SpawnCreatures) {
                foreach (ZNetView view in context.Views) {
                    if (view != null && view.GetComponent<Character>() != null && view.GetComponent<Player>() == null) ZNetScene.instance.Destroy(view.gameObject);
                }
            }
            }
        }
    }

    /// <summary>
    /// Returns true once nothing is left to remove. The clearing flag is only saved when entities
    /// exist, so an interrupted clear resumes after reload; Update keeps calling TryClear until it
    /// succeeds.
    /// </summary>
    internal static bool Clear(ShieldGeneratorBiomeChanger dome) {
        Work work = Get(dome);
        if (work is null) return true;
        work.Clearing = true;
        if (!work.Data.Clearing && work.Data.Entities.Count > 0) {
            work.Data.Clearing = true;
            Save(work);
        }
        return TryClear(work);
    }

    /// <summary>
    /// Cleanup may take several calls; on success the archive is replaced with an empty one and all
    /// session state is reset, so the next TryPopulate rebuilds candidates.
    /// </summary>
    private static bool TryClear(Work work) {
        if (!DomeLocationCleanup.TryClear(work.Data, work.Key, work.DeleteQueued)) return false;
        work.Data = new DomeLocationArchive();
        work.Candidates = null;
        work.Index = 0;
        work.LastPopulateFrame = -1;
        work.Reservations.Clear();
        work.Waiting.Clear();
        work.DeleteQueued.Clear();
        work.Clearing = false;
        Save(work);
        return true;
    }

    /// <summary>
    /// True whenever entities exist and the dome is clearing or its biome, revision or configured
    /// radius (tolerance 0.1) differs from the record. Otherwise only when a recorded site name is
    /// no longer allowed by policy.
    /// </summary>
    internal static bool NeedsRefresh(ShieldGeneratorBiomeChanger dome) {
        Work work = Get(dome);
        if (work is null || work.Data.Entities.Count == 0) return false;
        if (!work.Clearing && work.Data.Biome == (int)dome.SelectedBiome && work.Data.Revision == dome.LandscapeRevision && Mathf.Abs(work.Data.Radius - dome.ConfiguredRadius) <= 0.1f) return work.Data.Sites.Exists(x => !DomeLocationPolicy.Allowed(x.Name, false));
        return true;
    }

    /// <summary>
    /// Server only. Releases this dome's asset holds, then builds a throwaway Work with the same
    /// seed and requests the first eight candidates early.
    /// </summary>
    internal static void Prewarm(ShieldGeneratorBiomeChanger dome) {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || WorldGenerator.instance is null || dome.DomeKey == 0) return;
        if (Enabled is not null && !Enabled.Value) return;
        CheckSession();
        DomeLocationAssets.Release(dome.DomeKey);
        // Not stored in Works, so the dome's saved archive and cursor are left alone.
        Work work = new() { Dome = dome, Data = new DomeLocationArchive() };
        BuildCandidates(work);
        for (int i = 0; i < Math.Min(8, work.Candidates.Count); i++) DomeLocationAssets.Ready(work.Candidates[i], dome.DomeKey);
    }

    /// <summary>
    /// Checks reservation boxes (grown by 1 m) from this session first, then the remaining sites as
    /// circles.
    /// </summary>
    internal static bool IntersectsSite(ShieldGeneratorBiomeChanger dome, Bounds bounds) {
        Work work = Get(dome);
        if (work is null) return false;
        if (work.Reservations.Count > 0) {
            foreach (Bounds box in work.Reservations) {
                Bounds expanded = box;
                expanded.Expand(1f);
                if (expanded.Intersects(bounds)) return true;
            }
        }
        // Reservations are added and removed together with the newest sites, so only the leading
        // sites, loaded from the archive, lack a box and get the circle test.
        for (int i = 0; i < work.Data.Sites.Count - work.Reservations.Count; i++) {
            DomeLocationArchive.Site site = work.Data.Sites[i];
            // Measured horizontally: the site center is lifted to the height of the bounds'
            // center.
            if (bounds.SqrDistance(new Vector3(site.X, bounds.center.y, site.Z)) < site.Radius * site.Radius) return true;
        }
        return false;
    }

    /// <summary>
    /// True only for a finished, non-clearing record with at least one site that needs no refresh.
    /// </summary>
    internal static bool HasCompleted(ShieldGeneratorBiomeChanger dome) {
        Work work = Get(dome);
        return work is not null && !work.Clearing && work.Data.Complete && work.Data.Sites.Count > 0 && !NeedsRefresh(dome);
    }

    /// <summary>
    /// Called for a spawned object on the server. It makes sure the object's id is listed in its
    /// dome's archive, or keeps the id pending if the dome is not available.
    /// </summary>
    internal static void ResumeCleanup(GameObject instance) {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || instance == null) return;
        ZDO anchor = instance.GetComponent<ZNetView>()?.GetZDO();
        if (anchor is null) return;
        long key = anchor.GetLong(ObjectKey);
        if (key == 0) return;
        CheckSession();
        Work work = FindWork(key);
        if (work is not null) {
            // If the Work is known, the object's id is added once and saved.
            if (!work.Data.Entities.Exists(x => x.User == anchor.m_uid.UserID && x.Id == anchor.m_uid.ID)) {
                work.Data.Entities.Add(new DomeLocationArchive.Entity { User = anchor.m_uid.UserID, Id = anchor.m_uid.ID });
                Save(work);
            }
            return;
        }
        // Without a Work the id waits in PendingObjects until Get loads the dome.
        if (!PendingObjects.TryGetValue(key, out HashSet<ZDOID> ids)) PendingObjects[key] = ids = new HashSet<ZDOID>();
        ids.Add(anchor.m_uid);
        // Only an anchor carries an archive copy; if that copy says clearing, a Work without a
        // dome is created so Update can finish the clear.
        if (anchor.GetInt(AnchorKey) != 1) return;
        DomeLocationArchive data = DomeLocationArchive.Decode(anchor.GetByteArray(ArchiveKey));
        if (!data.Clearing) return;
        foreach (ZDOID id in ids) {
            if (data.Entities.Exists(x => x.User == id.UserID && x.Id == id.ID)) continue;
            data.Entities.Add(new DomeLocationArchive.Entity { User = id.UserID, Id = id.ID });
        }
        PendingObjects.Remove(key);
        // No Storage and no Dome: Save writes only to anchors, and TryPopulate is never reached
        // for it.
        Work pending = new() { Key = key, Data = data, Clearing = true };
        Works[key] = pending;
        Save(pending);
    }

    /// <summary>
    /// Looks in the cache first, then among live domes; returns null when no dome with that key
    /// exists.
    /// </summary>
    private static Work FindWork(long key) {
        if (Works.TryGetValue(key, out Work work)) return work;
        foreach (ShieldGeneratorBiomeChanger dome in ShieldGeneratorBiomeChanger.All) {
            if (dome != null && dome.DomeKey == key) return Get(dome);
        }
        return null;
    }

    /// <summary>
    /// Opens a capture scope for spawners inside a dome location, so objects they create are added
    /// to the archive. The caller must pass previous back to EndSpawnerScope.
    /// </summary>
    internal static void BeginSpawnerScope(Component spawner, out DomeLocationContext previous) {
        previous = DomeLocationContext.Current;
        // An active scope, e.g. from SpawnNative, is kept so nested spawners capture into it.
        if (previous is not null) return;
        long key = spawner.GetComponentInParent<ZNetView>()?.GetZDO()?.GetLong(ObjectKey) ?? 0;
        if (key == 0) return;
        CheckSession();
        Work work = FindWork(key);
        if (work?.Dome == null) return;
        DomeLocationContext.Current = new DomeLocationContext {
            Dome = work.Dome,
            Biome = work.Dome.SelectedBiome,
            Capture = id => work.Data.Entities.Add(new DomeLocationArchive.Entity { User = id.UserID, Id = id.ID }),
            Commit = () => {
                if (ZNet.instance != null && ZNet.instance.IsServer()) Save(work);
            }
        };
    }

    internal static void EndSpawnerScope(DomeLocationContext previous) {
        DomeLocationContext current = DomeLocationContext.Current;
        DomeLocationContext.Current = previous;
        // Commits only when this call's scope replaced the previous one and captured at least one
        // view.
        if (!ReferenceEquals(current, previous) && current is not null && current.Views.Count > 0) current.Commit?.Invoke();
    }

    /// <summary>
    /// Server loop, at most every 0.1 s: finishes clears, and advances population only for active
    /// domes whose vegetation is spawned and whose radius has settled.
    /// </summary>
    internal static void Update() {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance is null || ZNetScene.instance == null || Time.time < NextUpdate) return;
        CheckSession();
        NextUpdate = Time.time + 0.1f;
        // Iterates over a copy so the dictionary can change during the calls.
        foreach (Work work in new List<Work>(Works.Values)) {
            if (work.Clearing) TryClear(work);
            else if (!work.Data.Complete && work.Dome != null && work.Dome.DomeActive && work.Dome.VegSpawned && work.Dome.RadiusSettled)
                TryPopulate(work.Dome, null);
        }
    }

    /// <summary>
    /// Returns the dome in the active context first; otherwise, only for interior points, the dome
    /// whose record has an interior in that zone.
    /// </summary>
    internal static ShieldGeneratorBiomeChanger OwnerAt(Vector3 point) {
        if (DomeLocationContext.Current?.Dome != null) return DomeLocationContext.Current.Dome;
        if (!Character.InInterior(point)) return null;
        foreach (ShieldGeneratorBiomeChanger dome in ShieldGeneratorBiomeChanger.All) {
            if (dome == null || dome.DomeKey == 0) continue;
            Work work = Get(dome);
            if (work is not null && HasInteriorInZone(point, work.Data)) return dome;
        }
        return null;
    }

    /// <summary>
    /// Blocks interior spawns in zones whose dome record is being cleared.
    /// </summary>
    internal static bool BlocksInteriorSpawn(Vector3 point) {
        if (!Character.InInterior(point)) return false;
        foreach (Work work in Works.Values) {
            if (work.Clearing && HasInteriorInZone(point, work.Data)) return true;
        }
        return false;
    }

    /// <summary>
    /// Session state for one dome; Data is the part that is saved.
    /// </summary>
    private sealed class Work {
        internal ShieldGeneratorBiomeChanger Dome;
        internal ZDO Storage;
        internal DomeLocationArchive Data;
        internal List<ZoneSystem.ZoneLocation> Candidates;
        internal Random Random;
        /// <summary>
        /// Cursor into Candidates; equal to Count means every candidate has been processed.
        /// </summary>
        internal int Index;
        internal int DungeonLimit;
        internal long Key;
        internal bool Clearing;
        /// <summary>
        /// -1 means no frame has run yet, so the first TryPopulate after a reset is not skipped.
        /// </summary>
        internal int LastPopulateFrame = -1;
        /// <summary>
        /// World boxes of sites placed this session, in the same order as the newest entries of
        /// Data.Sites.
        /// </summary>
        internal readonly List<Bounds> Reservations = new();
        /// <summary>
        /// Time the wait for each candidate's assets began, for the 20-second limit.
        /// </summary>
        internal readonly Dictionary<ZoneSystem.ZoneLocation, float> Waiting = new();
        internal readonly HashSet<ZDOID> DeleteQueued = new();
    }
}
