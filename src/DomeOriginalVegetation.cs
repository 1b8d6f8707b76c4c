/*
 * Archives the vegetation a dome displaces and later re-creates it on the server. Capture
 * serializes each original ZDO into a byte archive stored on the dome's own ZDO, skipping ids
 * already archived. Queue and Resume schedule one restore job per dome key, which Update runs once
 * its ready time has passed. Apply re-creates archived ZDOs that now lie outside every dome and
 * writes the unrestored remainder back. When the dome is off and no capture migration was
 * recorded, it also retries native landscape restoration until it succeeds. Pending jobs are
 * dropped whenever the session UID changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator;

internal static class DomeOriginalVegetation
{
    private const string ArchiveKey = "biomegen_original_vegetation_v1";
    private const string MigratedKey = "biomegen_original_migrated_v1";
    /// <summary>
    /// Server-side restore jobs, at most one per dome key because Queue replaces older ones.
    /// </summary>
    private static readonly List<Restore> Pending = new();
    private static long Session;
    /// <summary>
    /// Overlap buffer for BuildingAt. A full buffer is treated as blocked.
    /// </summary>
    private static readonly Collider[] Obstacles = new Collider[32];
    private static readonly int PieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
    /// <summary>
    /// Direct delegate to the scene's CreateObject, used to instantiate a restored ZDO straight
    /// away.
    /// </summary>
    internal static readonly System.Func<ZNetScene, ZDO, GameObject> CreateObject =
        AccessTools.MethodDelegate<System.Func<ZNetScene, ZDO, GameObject>>(AccessTools
            .Method(typeof(ZNetScene), nameof(ZNetScene.CreateObject)));

    internal static void Capture(ShieldGeneratorBiomeChanger dome,
                                 List<ZDO> originals)
    {
        // A dome without a network ZDO cannot hold the archive, so Capture throws.
        ZDO state = dome.GetComponent<ZNetView>()?.GetZDO()
                    ?? throw new InvalidOperationException(Loc.Text("bg_msg_057"));
        List<VegetationArchive.Entry> records =
            VegetationArchive.Decode(state.GetByteArray(ArchiveKey));
        HashSet<ZDOID> known = new();
        // Known ids come from the existing archive, so an entry captured once is never overwritten
        // by a later capture of the same ZDO.
        foreach (VegetationArchive.Entry e in records) known.Add(new ZDOID(e.User, e.Id));
        foreach (ZDO original in originals)
        {
            if (!known.Add(original.m_uid)) continue;
            ZPackage package = new();
            original.Serialize(package);
            Vector3 p = original.GetPosition();
            records.Add(new VegetationArchive.Entry
            {
                User = original.m_uid.UserID,
                Id = original.m_uid.ID,
                X = p.x,
                Y = p.y,
                Z = p.z,
                Prefab = original.GetPrefab(),
                Data = package.GetArray()
            });
        }
        state.Set(ArchiveKey, VegetationArchive.Encode(records));
        // The migrated flag is set whenever originals were passed in, even if every one was
        // already archived.
        if (originals.Count > 0) state.Set(MigratedKey, true);
    }

    internal static void Queue(ShieldGeneratorBiomeChanger dome, float radius,
                               float keepRadius = 0f)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        CheckSession();
        ZDO state = dome.GetComponent<ZNetView>()?.GetZDO();
        if (state == null) return;
        // Replaces any earlier job for the same dome, so the newest radius and keep radius apply.
        Pending.RemoveAll(x => x.Key == dome.DomeKey);
        Pending.Add(new Restore
        {
            StorageId = state.m_uid,
            Data = state.GetByteArray(ArchiveKey),
            Migrated = state.GetBool(MigratedKey),
            Center = dome.DomeCenter,
            Radius = radius,
            KeepRadius = keepRadius,
            Ready = Time.time + 1f,
            Key = dome.DomeKey,
            Dome = dome
        });
    }

    internal static void Resume(ShieldGeneratorBiomeChanger dome)
    {
        // Only domes that already hold an archive are queued, with the full configured radius and
        // no keep radius.
        if (dome.GetComponent<ZNetView>()?.GetZDO()?
            .GetByteArray(ArchiveKey) != null)
            Queue(dome, dome.ConfiguredRadius);
    }

    internal static void Cancel(ShieldGeneratorBiomeChanger dome)
    {
        // Jobs with a keep radius survive cancellation, so vegetation outside a shrinking dome
        // still comes back.
        Pending.RemoveAll(x => x.Key == dome.DomeKey && x.KeepRadius == 0f);
    }

    internal static void Update()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null
            || !ZNetScene.instance) return;
        CheckSession();
        // Walks backwards because Apply may append a job again. Appended jobs sit past i and wait
        // for the next call.
        for (int i = Pending.Count - 1; i >= 0; i--)
        {
            Restore job = Pending[i];
            if (Time.time < job.Ready) continue;
            // A shrink job waits while the dome is still more than 1.5 m wider than its keep
            // radius. For example, keep 20 with the dome at 22 waits, while 21 proceeds.
            if (job.KeepRadius > 0 && job.Dome
                && job.Dome.DomeActive && job.Dome.DomeRadius > job.KeepRadius
                                       + 1.5f) continue;
            Pending.RemoveAt(i);
            // The job is removed before Apply, so a throwing job is logged and not retried.
            try { Apply(job); }
            catch (Exception e) { Plugin.Log?.LogError(Loc.Text("bg_msg_058") + e); }
        }
    }

    private static void CheckSession()
    {
        long uid = ZNet.GetUID();
        if (Session == uid) return;
        Pending.Clear();
        Session = uid;
    }

    private static bool BuildingAt(Vector3 p, ShieldGeneratorBiomeChanger dome)
    {
        // Probes a 1.2 m sphere centred 0.5 m above the entry on the building layers.
        int found = Physics.OverlapSphereNonAlloc(
            p + Vector3.up * 0.5f,
            1.2f, Obstacles, PieceMask);
        if (found == Obstacles.Length) return true;
        for (int i = 0; i < found; i++)
        {
            if (!Obstacles[i] || Obstacles[i].isTrigger) continue;
            // Colliders of this dome's own shield generator never block. With no dome, any solid
            // piece blocks.
            if (!dome || Obstacles[i].GetComponentInParent<ShieldGenerator>()
                != dome.GetComponent<ShieldGenerator>())
                return true;
        }
        return false;
    }

    private static void Apply(Restore job)
    {
        ZDO state = ZDOMan.instance.GetZDO(job.StorageId);
        // The live archive on the dome ZDO is preferred over the job's snapshot.
        List<VegetationArchive.Entry> records = VegetationArchive.Decode(
            state != null ? state.GetByteArray(ArchiveKey) : job.Data);
        int restored = 0;
        bool waiting = false;
        try
        {
            // Backwards, so RemoveAt keeps the remaining indices valid.
            for (int i = records.Count - 1; i >= 0; i--)
            {
                VegetationArchive.Entry entry = records[i];
                Vector3 p = new(entry.X, entry.Y, entry.Z);
                float distance = new Vector2(p.x - job.Center.x, p.z - job.Center.z).magnitude;
                // Entries inside the keep radius, measured horizontally, stay archived.
                if (job.KeepRadius > 0 && distance <= job.KeepRadius) continue;
                if (ShieldGeneratorBiomeChanger.FindDome(p) != null) continue;
                // Entries still under any dome, with an unknown prefab or blocked by a building,
                // stay archived for a later attempt.
                if (!ZNetScene.instance.GetPrefab(entry.Prefab)
                    || BuildingAt(p, job.Dome)) continue;
                ZDO existing = ZDOMan.instance.GetZDO(new ZDOID(entry.User, entry.Id));
                // An object with the same id is not duplicated. A value of 2 in biomegen_veg makes
                // the job retry instead of finishing.
                if (existing != null)
                {
                    if (existing.GetInt("biomegen_veg") == 2) waiting = true;
                    continue;
                }
                ZDO z = ZDOMan.instance.CreateNewZDO(p, entry.Prefab);
                // The archived data is deserialized over the fresh ZDO, then both dome tags are
                // cleared so the object counts as ordinary vegetation.
                z.Deserialize(new ZPackage(entry.Data));
                z.Set("biomegen_veg", 0);
                z.Set("biomegen_dome", 0L);
                records.RemoveAt(i);
                restored++;
                // Only objects in loaded zones are instantiated here. Others stay as ZDOs.
                if (ZoneSystem.instance.IsZoneLoaded(p))
                    CreateObject(ZNetScene.instance, z);
            }
        }
        finally
        {
            // The remainder is written back even if the loop throws, so entries already re-created
            // are not restored twice.
            job.Data = VegetationArchive.Encode(records);
            state?.Set(ArchiveKey, job.Data);
        }
        if (restored > 0)
            Plugin.Log?.LogInfo(Loc.Format("bg_msg_059", restored));
        if (waiting)
        {
            // Retries in 0.25 s while some archived object is still marked as waiting.
            job.Ready = Time.time + 0.25f;
            Pending.Add(job);
            return;
        }
        // Only a full restore of a dome that is now off attempts native landscape restoration.
        // Until it succeeds, it is retried at once while the landscape job runs, otherwise after 2
        // s.
        if (!job.Migrated && job.KeepRadius == 0 && job.Dome && !job.Dome.DomeActive)
        {
            if (DomeLandscape.TryRestoreNative(job.Dome, job.Radius))
            {
                state?.Set(MigratedKey, true);
                job.Migrated = true;
                return;
            }
            job.Ready = DomeLandscape.IsRunning(job.Dome)
                ? Time.time : Time.time + 2f;
            Pending.Add(job);
        }
    }

    private sealed class Restore
    {
        internal ZDOID StorageId;
        internal byte[] Data;
        internal bool Migrated;
        internal Vector3 Center;
        internal float Radius;
        internal float KeepRadius;
        internal float Ready;
        internal long Key;
        internal ShieldGeneratorBiomeChanger Dome;
    }
}
