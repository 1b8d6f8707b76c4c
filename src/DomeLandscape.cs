/*
 * Spreads a dome's landscape work over many frames: each dome owns at most one Job, an iterator
 * that TrySpawn and TryRestoreNative create or resume and that Run advances while DomeWorkBudget
 * grants work. A call of the other kind cancels the running job and starts anew, and both return
 * true only on the call that finishes it. Spawning waits for DomeLocations.TryPopulate, then Grow
 * places the chosen biome's vegetation; restoring runs Grow with Biome.None so each point takes
 * the world's biome. Grow draws from a seeded Random, writes a ZDO per accepted point and builds
 * the object where the zone is loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace BiomeGenerator;

/// <summary>
/// Grows a dome's landscape (its biome's locations, then vegetation) and regrows the world's own
/// vegetation where a dome was switched off, a little each frame on the server.
/// </summary>
internal static class DomeLandscape
{
    /// <summary>
    /// Grow takes altitude as ground height minus this level before comparing it with a vegetation
    /// entry's altitude range; ground at 45 gives altitude 15.
    /// </summary>
    private const float WaterLevel = 30f;
    /// <summary>
    /// A placed box whose nearest point lies within this distance of the generator's position is
    /// rejected; the test compares squared distances.
    /// </summary>
    private const float GeneratorClearance = 2.5f;

    /// <summary>
    /// Holds at most one job per dome; a finished, failed or cancelled job is removed, so IsRunning
    /// is true only while work remains.
    /// </summary>
    private static readonly Dictionary<ShieldGeneratorBiomeChanger, Job> Jobs = new();
    /// <summary>
    /// Renderer boxes keyed by the stable hash of the prefab name, filled once per prefab by
    /// LocalBounds and kept for the life of the process.
    /// </summary>
    private static readonly Dictionary<int, Bounds> PrefabBounds = new();

    internal static bool IsRunning(ShieldGeneratorBiomeChanger dome) => Jobs.ContainsKey(dome);

    internal static void Cancel(ShieldGeneratorBiomeChanger dome)
    {
        // Disposing the iterator runs its pending finally blocks before the job is dropped; a dome
        // without a job is left alone.
        if (!Jobs.TryGetValue(dome, out Job job)) return;
        job.Steps.Dispose();
        Jobs.Remove(dome);
    }

    internal static bool TrySpawn(ShieldGeneratorBiomeChanger dome)
    {
        // A running spawn job is resumed; a restore job in progress, or no job at all, is replaced
        // by a fresh spawn that starts from its first step.
        if (!Jobs.TryGetValue(dome, out Job job) || job.Native)
        {
            Cancel(dome);
            job = new Job { Native = false };
            job.Steps = SpawnSteps(dome, job).GetEnumerator();
            Jobs[dome] = job;
        }
        return Run(dome, job);
    }

    internal static bool TryRestoreNative(ShieldGeneratorBiomeChanger dome, float radius)
    {
        // Restoring happens only on the server, with every system present and every zone touching
        // the circle loaded; a false return leaves the caller to try again.
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null
            || !ZNetScene.instance || WorldGenerator.instance == null
            || !ZonesReady(dome.DomeCenter, radius)) return false;
        if (!Jobs.TryGetValue(dome, out Job job) || !job.Native)
        {
            Cancel(dome);
            job = new Job { Native = true };
            job.Steps = RestoreSteps(dome, radius, job).GetEnumerator();
            Jobs[dome] = job;
        }
        return Run(dome, job);
    }

    /// <summary>
    /// Checks every zone whose 64 m square, taken as 32 m either side of its centre, comes within
    /// radius of center; with center on a zone centre and radius 10, each neighbour's edge is 32 m
    /// away, so it is skipped and only the zone holding center must be loaded.
    /// </summary>
    internal static bool ZonesReady(Vector3 center, float radius)
    {
        if (ZoneSystem.instance == null) return false;
        Vector2s min = ZoneSystem.GetZone(center - new Vector3(radius, 0f, radius));
        Vector2s max = ZoneSystem.GetZone(center + new Vector3(radius, 0f, radius));
        for (int x = min.x; x <= max.x; x++)
        {
            for (int z = min.y; z <= max.y; z++)
            {
                Vector3 zone = ZoneSystem.GetZonePos(new Vector2s(x, z));
                float dx = Mathf.Max(0f, Mathf.Abs(center.x - zone.x) - 32f);
                float dz = Mathf.Max(0f, Mathf.Abs(center.z - zone.z) - 32f);
                if (dx * dx + dz * dz > radius * radius) continue;
                if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Moves all eight corners of the box through matrix and returns the axis-aligned box around
    /// them; bits 0, 1 and 2 of corner pick the minus or plus extent on x, y and z, and corner 0
    /// seeds the result with zero size.
    /// </summary>
    internal static Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix)
    {
        Bounds result = default;
        for (int corner = 0; corner < 8; corner++)
        {
            Vector3 local = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                (corner & 1) == 0 ? -1 : 1,
                (corner & 2) == 0 ? -1 : 1,
                (corner & 4) == 0 ? -1 : 1));
            Vector3 point = matrix.MultiplyPoint3x4(local);
            if (corner == 0) result = new Bounds(point, Vector3.zero);
            else result.Encapsulate(point);
        }
        return result;
    }

    // Steps yield 0 for a unit of work and 1 to wait for the next frame.
    private static bool Run(ShieldGeneratorBiomeChanger dome, Job job)
    {
        // Each pass takes one unit of budget before stepping, so waits spend budget too; an empty
        // budget returns false and keeps the job for the next call.
        while (DomeWorkBudget.Take())
        {
            bool more;
            try
            {
                more = job.Steps.MoveNext();
            }
            catch
            {
                // A throwing step drops the job before the exception goes on, so the next call
                // starts over.
                Cancel(dome);
                throw;
            }
            if (!more)
            {
                Cancel(dome);
                return true;
            }
            // A yield of 1 ends this frame's work and leaves the job in place.
            if (job.Steps.Current == 1) return false;
        }
        return false;
    }

    private static IEnumerable<int> SpawnSteps(ShieldGeneratorBiomeChanger dome, Job job)
    {
        // Loops a frame at a time until the dome's locations are placed, before any vegetation
        // grows.
        while (!DomeLocations.TryPopulate(dome, null))
            yield return 1;

        Vector3 center = dome.DomeCenter;
        Heightmap.Biome biome = dome.SelectedBiome;
        // The seed mixes the world seed, centre, biome and LandscapeRevision, so the same dome
        // regrows the same layout until its revision changes.
        Random random = new(LandscapeDistribution.Seed(WorldGenerator.instance.GetSeed(),
            center.x, center.z, (int)biome, dome.LandscapeRevision));
        foreach (int step in Grow(dome, center, dome.DomeTargetRadius, biome, random, job))
            yield return step;

        // Set only once Grow has run to the end; a cancelled job leaves it as it was.
        dome.VegSpawned = true;
        Plugin.Log?.LogInfo(Loc.Format("bg_msg_006", job.Count, biome, center));
    }

    private static IEnumerable<int> RestoreSteps(ShieldGeneratorBiomeChanger dome, float radius, Job job)
    {
        Vector3 center = dome.DomeCenter;
        // Seeded with Biome.None and no revision, so a restore at one centre in one world always
        // draws the same sequence.
        Random random = new(LandscapeDistribution.Seed(WorldGenerator.instance.GetSeed(),
            center.x, center.z, (int)Heightmap.Biome.None));
        foreach (int step in Grow(dome, center, radius, Heightmap.Biome.None, random, job))
            yield return step;

        Plugin.Log?.LogInfo(Loc.Format("bg_msg_007", job.Count, radius, center));
    }

    // Places the vegetation of one biome (or, with Biome.None, of the world's biome at each
    // point) in the circle. Each point draws all its random values first, so a skipped point
    // leaves the rest of the layout unchanged.
    private static IEnumerable<int> Grow(ShieldGeneratorBiomeChanger dome, Vector3 center, float radius,
                                         Heightmap.Biome biome, Random random, Job job)
    {
        bool native = biome == Heightmap.Biome.None;
        long key = native ? 0L : dome.DomeKey;
        Vector3 generator = dome.transform.position;
        // Disk area in 64 m by 64 m zones: radius 32 gives π · 1024 / 4096 ≈ 0.785.
        double zones = Math.PI * radius * radius / (64.0 * 64.0);

        foreach (ZoneSystem.ZoneVegetation vegetation in ZoneSystem.instance.m_vegetation)
        {
            if (vegetation == null || !vegetation.m_enable || vegetation.m_prefab == null) continue;
            // A dome grows only entries whose biome mask includes its biome; a restore takes every
            // entry and filters per point below.
            if (!native && (vegetation.m_biome & biome) == 0) continue;

            double group = (vegetation.m_groupSizeMin + vegetation.m_groupSizeMax) * 0.5;
            // The expected count is the mean per-zone amount times the mean group size (never
            // below 1) times zones; min 2, max 4, groups of 1 to 3 and 0.785 zones give 3 · 2 ·
            // 0.785 ≈ 4.7, which LandscapeDistribution.Count turns into a whole number.
            int count = LandscapeDistribution.Count(random,
                (vegetation.m_min + vegetation.m_max) * 0.5 * Math.Max(1.0, group) * zones);
            if (count == 0) continue;
            int hash = vegetation.m_prefab.name.GetStableHashCode();
            Bounds bounds = LocalBounds(vegetation.m_prefab, hash);

            for (int i = 0; i < count; i++)
            {
                // Every candidate costs one unit of budget, whether it is accepted or not.
                yield return 0;

                var (x, z) = LandscapeDistribution.Disk(random, radius);
                Quaternion rotation = Quaternion.Euler(0f, (float)(random.NextDouble() * 360.0), 0f);
                float preferred = vegetation.m_scaleMin +
                    (vegetation.m_scaleMax - vegetation.m_scaleMin) * (float)random.NextDouble();

                Vector3 point = new(center.x + x, center.y, center.z + z);
                // Moves point down or up onto the ground and gives its normal; a point with no
                // heightmap is skipped.
                ZoneSystem.instance.GetGroundData(ref point, out Vector3 normal,
                    out Heightmap.Biome _, out Heightmap.BiomeArea _, out Heightmap heightmap);
                if (heightmap == null) continue;
                // A dome's point must fall in this dome, and a restore point in no dome at all.
                if (ShieldGeneratorBiomeChanger.FindDome(point) != (native ? null : dome)) continue;
                if (native && (vegetation.m_biome & WorldGenerator.instance.GetBiome(point)) == 0) continue;

                float altitude = point.y - WaterLevel;
                if (altitude < vegetation.m_minAltitude || altitude > vegetation.m_maxAltitude) continue;
                // normal.y is the cosine of the slope, so the slope must lie between minTilt and
                // maxTilt; a maxTilt of 30 demands normal.y ≥ 0.866.
                if (normal.y < Mathf.Cos(vegetation.m_maxTilt * Mathf.Deg2Rad)
                    || normal.y > Mathf.Cos(vegetation.m_minTilt * Mathf.Deg2Rad)) continue;
                if (ZoneSystem.instance.IsBlocked(point)) continue;

                float scale = DomePlacementGeometry.FittingScale(bounds, point, rotation, preferred,
                    Mathf.Min(vegetation.m_scaleMin, preferred), center, radius, native);
                // FittingScale returns 0 or less when no scale fits, and the point is then
                // skipped.
                if (scale <= 0f) continue;

                Bounds box = TransformBounds(bounds, Matrix4x4.TRS(point, rotation, Vector3.one * scale));
                if (box.SqrDistance(generator) < GeneratorClearance * GeneratorClearance) continue;
                // Dome growth also keeps clear of the boxes of the dome's placed locations.
                if (!native && DomeLocations.IntersectsSite(dome, box)) continue;

                // A ZDO is made for every accepted point, but the object is built at once only
                // where the zone is loaded.
                ZDO zdo = ZDOMan.instance.CreateNewZDO(point, hash);
                zdo.SetRotation(rotation);
                zdo.Set(ZDOVars.s_scaleScalarHash, scale);
                if (!native)
                {
                    // Dome growth is marked and tied to its dome by key; restored vegetation
                    // carries neither mark.
                    zdo.Set("biomegen_veg", 1);
                    zdo.Set("biomegen_dome", key);
                }
                job.Count++;
                if (ZoneSystem.instance.IsZoneLoaded(point))
                    DomeOriginalVegetation.CreateObject(ZNetScene.instance, zdo);
            }
        }
    }

    // The prefab's renderer box in its own space, or a 1 m box for a prefab without renderers.
    private static Bounds LocalBounds(GameObject prefab, int hash)
    {
        if (PrefabBounds.TryGetValue(hash, out Bounds bounds)) return bounds;
        bool found = false;
        // Includes inactive children and skips particle renderers; each renderer's local box is
        // carried into the prefab root's space by the world-to-local times local-to-world matrix
        // before the union.
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer) continue;
            Matrix4x4 matrix = prefab.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            Bounds box = TransformBounds(renderer.localBounds, matrix);
            if (!found) { bounds = box; found = true; } else bounds.Encapsulate(box);
        }
        // The fallback box reaches from the ground up to 1 m, centred 0.5 m up.
        if (!found) bounds = new Bounds(Vector3.up * 0.5f, Vector3.one);
        PrefabBounds[hash] = bounds;
        return bounds;
    }

    /// <summary>
    /// Native marks a restore job, Count tallies the objects created for the log, and Steps is the
    /// iterator that Run advances.
    /// </summary>
    private sealed class Job
    {
        internal bool Native;
        internal int Count;
        internal IEnumerator<int> Steps;
    }
}
