/*
 * Manages, on the server, the generated vegetation that belongs to each shield dome. Dome events
 * (state change, destruction, radius change) fill per-dome sets and queues, and UpdatePending
 * works through them later. It first drains deletions under DomeWorkBudget, then retries queued
 * spawns, and every 3 seconds destroys loaded objects still marked for deletion near players.
 * EnsureSpawned moves each dome through a fixed series of gates: a settled radius and ready zones,
 * then a budgeted clearing iterator that removes prior vegetation and records the originals, then
 * DomeLandscape.TrySpawn. All static state is discarded whenever ZNet.GetUID changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Clears and respawns vegetation inside each shield dome on the server.
    /// Objects touched by players are kept and released from the dome.
    /// </summary>
    public static class BiomeVegetation
    {
        /// <summary>
        /// ZDO int tag. It is read as 1 for objects owned by the dome key in kDome, set to 2 when
        /// an object is marked for deletion, and set to 0 when an object is released to the world.
        /// </summary>
        private const string kTag = "biomegen_veg";
        private const string kDome = "biomegen_dome";
        /// <summary>
        /// Bool on the dome's ZDO that keeps a requested clear alive until a spawn succeeds, so
        /// OnDomeStateChanged requests it again after a reload.
        /// </summary>
        private const string PendingKey = "biomegen_vegetation_pending";

        /// <summary>
        /// Time.time before which SweepMarkedForDeath is skipped.
        /// </summary>
        private static float s_nextSweep;
        /// <summary>
        /// Stable name hashes of ZoneSystem vegetation prefabs; null until the first clear in a
        /// session needs them.
        /// </summary>
        private static HashSet<int> s_vegetationPrefabs;
        /// <summary>
        /// Session UID that the static state belongs to; 0 before the first check.
        /// </summary>
        private static long s_session;

        /// <summary>
        /// Domes whose spawn has not finished; UpdatePending retries each one.
        /// </summary>
        private static readonly List<ShieldGeneratorBiomeChanger> s_pendingSpawn = new List<ShieldGeneratorBiomeChanger>();
        /// <summary>
        /// Earliest Time.time at which EnsureSpawned may pass the clear stage for a dome.
        /// </summary>
        private static readonly Dictionary<ShieldGeneratorBiomeChanger, float> s_readyAfter = new Dictionary<ShieldGeneratorBiomeChanger, float>();
        /// <summary>
        /// Domes whose old vegetation must be cleared before spawning.
        /// </summary>
        private static readonly HashSet<ShieldGeneratorBiomeChanger> s_pendingClear = new HashSet<ShieldGeneratorBiomeChanger>();
        /// <summary>
        /// Per dome, the earliest time Waiting may log again.
        /// </summary>
        private static readonly Dictionary<ShieldGeneratorBiomeChanger, float> s_nextWaitLog = new Dictionary<ShieldGeneratorBiomeChanger, float>();
        /// <summary>
        /// Running clearing iterators, advanced one step per budget unit.
        /// </summary>
        private static readonly Dictionary<ShieldGeneratorBiomeChanger, IEnumerator<int>> s_clearing = new Dictionary<ShieldGeneratorBiomeChanger, IEnumerator<int>>();
        /// <summary>
        /// Domes that must spawn fresh even when owned objects already exist.
        /// </summary>
        private static readonly HashSet<ShieldGeneratorBiomeChanger> s_forceSpawn = new HashSet<ShieldGeneratorBiomeChanger>();
        /// <summary>
        /// IDs that Despawn tagged 2; UpdatePending deletes them gradually.
        /// </summary>
        private static readonly Queue<ZDOID> s_deletions = new Queue<ZDOID>();

        /// <summary>
        /// Resets every collection when the session UID differs, so dome references and ZDO IDs
        /// from an earlier world or connection are not reused. Pending landscape jobs are cancelled
        /// and clearing iterators disposed before the collections are emptied.
        /// </summary>
        private static void CheckSession()
        {
            long session = ZNet.GetUID();
            if (s_session == session)
                return;

            foreach (ShieldGeneratorBiomeChanger dome in s_pendingSpawn)
                DomeLandscape.Cancel(dome);
            foreach (IEnumerator<int> clearing in s_clearing.Values)
                clearing.Dispose();

            s_clearing.Clear();
            s_pendingSpawn.Clear();
            s_pendingClear.Clear();
            s_readyAfter.Clear();
            s_nextWaitLog.Clear();
            s_forceSpawn.Clear();
            s_deletions.Clear();
            s_vegetationPrefabs = null;
            s_nextSweep = 0f;
            s_session = session;
        }

        /// <summary>
        /// The dome's networked ZDO, or null when the dome has no ZNetView.
        /// </summary>
        private static ZDO Storage(ShieldGeneratorBiomeChanger dome)
        {
            return dome.GetComponent<ZNetView>()?.GetZDO();
        }

        /// <summary>
        /// Disposes and drops the dome's running clearing iterator; does nothing when none exists.
        /// </summary>
        private static void StopClearing(ShieldGeneratorBiomeChanger dome)
        {
            if (s_clearing.TryGetValue(dome, out IEnumerator<int> clearing))
            {
                clearing.Dispose();
                s_clearing.Remove(dome);
            }
        }

        /// <summary>
        /// Runs on the server only. An inactive dome loses its generated vegetation and has its
        /// originals queued over the full effective radius. An active dome cancels restoration and
        /// requests a clear in three cases: the biome changed, the persisted flag is set, or
        /// nothing is spawned, none is owned in range and locations are not complete. It then tries
        /// to spawn at once, or queues itself.
        /// </summary>
        public static void OnDomeStateChanged(ShieldGeneratorBiomeChanger dome, bool biomeChanged)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            CheckSession();

            if (!dome.DomeActive)
            {
                Despawn(dome, 0f);
                DomeOriginalVegetation.Queue(dome, dome.EffectiveRadius, 0f);
                return;
            }

            DomeOriginalVegetation.Cancel(dome);
            if (biomeChanged ||
                (Storage(dome)?.GetBool(PendingKey, false) ?? false) ||
                !dome.VegSpawned && CountOwned(dome) == 0 && !DomeLocations.HasCompleted(dome))
                RequestClear(dome);

            if (dome.VegSpawned)
                return;
            if (!EnsureSpawned(dome) && !s_pendingSpawn.Contains(dome))
                s_pendingSpawn.Add(dome);
        }

        /// <summary>
        /// Treats the dome as inactive, then drops its remaining wait, clear and force entries so
        /// no collection keeps the destroyed dome.
        /// </summary>
        public static void OnDomeDestroyed(ShieldGeneratorBiomeChanger dome)
        {
            Despawn(dome, 0f);
            DomeOriginalVegetation.Queue(dome, dome.EffectiveRadius, 0f);
            DomeLandscape.Cancel(dome);
            StopClearing(dome);
            s_forceSpawn.Remove(dome);
            s_readyAfter.Remove(dome);
            s_pendingClear.Remove(dome);
            s_nextWaitLog.Remove(dome);
        }

        /// <summary>
        /// Drops all tracking for the dome and releases its location assets, without despawning or
        /// queuing restoration, so objects in the world stay as they are.
        /// </summary>
        internal static void Forget(ShieldGeneratorBiomeChanger dome)
        {
            DomeLocationAssets.Release(dome.DomeKey);
            DomeLandscape.Cancel(dome);
            StopClearing(dome);
            s_forceSpawn.Remove(dome);
            s_readyAfter.Remove(dome);
            s_pendingClear.Remove(dome);
            s_nextWaitLog.Remove(dome);
            s_pendingSpawn.RemoveAll(x => x == dome);
        }

        /// <summary>
        /// Despawns over the larger of the old and new radius; an active dome then clears and
        /// respawns. When the dome shrank, restoration is queued from the previous radius down to
        /// the configured one, or to 0 when inactive. For example, previous 40 and configured 30
        /// give Queue(dome, 40, 30).
        /// </summary>
        public static void OnRadiusChanged(ShieldGeneratorBiomeChanger dome, float previousRadius)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            Despawn(dome, previousRadius);
            if (dome.DomeActive)
            {
                RequestClear(dome);
                if (!s_pendingSpawn.Contains(dome))
                    s_pendingSpawn.Add(dome);
            }

            if (previousRadius > dome.ConfiguredRadius)
                DomeOriginalVegetation.Queue(dome, previousRadius,
                    dome.DomeActive ? dome.ConfiguredRadius : 0f);
        }

        /// <summary>
        /// Deletions come first under the budget. Restoration updates, spawn retries and the sweep
        /// run only once that queue is empty, so new objects are not placed while marked ones
        /// remain.
        /// </summary>
        internal static void UpdatePending()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null)
                return;
            CheckSession();

            while (s_deletions.Count > 0 && DomeWorkBudget.Take())
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(s_deletions.Dequeue());
                // The ID may be gone or no longer tagged 2, for example after a release; such
                // entries are skipped.
                if (zdo == null || zdo.GetInt(kTag, 0) != 2)
                    continue;

                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                // A player may have touched the object after it was queued, so protection is
                // checked again; touched objects are released by zeroing the tag and both owner
                // keys.
                if (WasTouchedByPlayer(zdo, instance, ZNetScene.instance.GetPrefab(zdo.GetPrefab())))
                {
                    zdo.Set(kTag, 0);
                    zdo.Set(kDome, 0L);
                    zdo.Set("biomegen_nature_dome", 0L);
                }
                else if (instance != null)
                {
                    // A loaded instance is destroyed through ZNetScene; with no instance, the ZDO
                    // itself is destroyed.
                    ZNetScene.instance.Destroy(instance);
                }
                else
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }
            if (s_deletions.Count > 0)
                return;

            DomeOriginalVegetation.Update();

            // Walks backwards so RemoveAt does not skip entries. Null, inactive or already spawned
            // domes are dropped.
            for (int i = s_pendingSpawn.Count - 1; i >= 0; i--)
            {
                ShieldGeneratorBiomeChanger dome = s_pendingSpawn[i];
                if (dome == null || !dome.DomeActive || dome.VegSpawned)
                    s_pendingSpawn.RemoveAt(i);
                else if (EnsureSpawned(dome))
                    s_pendingSpawn.RemoveAt(i);
            }

            if (Time.time < s_nextSweep)
                return;
            // Limits the sweep to once every 3 seconds.
            s_nextSweep = Time.time + 3f;
            SweepMarkedForDeath();
        }

        /// <summary>
        /// Returns true only when the dome counts as spawned; any false means retry later. Existing
        /// owned objects are adopted as the spawn unless a fresh spawn is forced or landscape work
        /// is running; otherwise DomeLandscape.TrySpawn decides.
        /// </summary>
        private static bool EnsureSpawned(ShieldGeneratorBiomeChanger dome)
        {
            if (dome.DomeKey == 0L || !dome.RadiusSettled)
                return Waiting(dome, Loc.Format("bg_msg_027",
                    new object[] { dome.DomeRadius, dome.DomeTargetRadius }));
            if (!DomeLandscape.ZonesReady(dome.DomeCenter, dome.DomeTargetRadius))
                return Waiting(dome, Loc.Text("bg_msg_028"));

            if (s_clearing.TryGetValue(dome, out IEnumerator<int> clearing))
            {
                // Each MoveNext performs one step of the clear, so the budget caps the work done
                // per call.
                while (DomeWorkBudget.Take())
                {
                    bool more;
                    try
                    {
                        more = clearing.MoveNext();
                    }
                    catch (Exception ex)
                    {
                        // A failed clear is dropped and requeued, with a 2 second delay before it
                        // restarts.
                        clearing.Dispose();
                        s_clearing.Remove(dome);
                        s_pendingClear.Add(dome);
                        s_readyAfter[dome] = Time.time + 2f;
                        Plugin.Log?.LogError(Loc.Text("bg_msg_029") + ex);
                        return false;
                    }
                    if (!more)
                    {
                        clearing.Dispose();
                        s_clearing.Remove(dome);
                        break;
                    }
                }
                // A finished clear still waits 0.05 s before spawning proceeds.
                if (!s_clearing.ContainsKey(dome))
                    s_readyAfter[dome] = Time.time + 0.05f;
                return false;
            }

            // Location clearing must succeed before old vegetation is cleared.
            if (s_pendingClear.Contains(dome) && !DomeLocations.Clear(dome))
                return Waiting(dome, Loc.Text("bg_msg_030"));
            if (s_readyAfter.TryGetValue(dome, out float readyAt) && Time.time < readyAt)
                return false;
            // Starting the clear consumes the pending flag; the iterator runs only on later calls.
            if (s_pendingClear.Remove(dome))
            {
                ClearOldVegetation(dome);
                return false;
            }
            s_readyAfter.Remove(dome);

            // Owned objects from an earlier spawn are accepted without spawning again.
            if (!s_forceSpawn.Contains(dome) && !DomeLandscape.IsRunning(dome) && CountOwned(dome) > 0)
            {
                dome.VegSpawned = true;
                return true;
            }

            if (!TrySpawn(dome))
                return false;
            s_forceSpawn.Remove(dome);
            // The persisted request is cleared only after a successful spawn.
            Storage(dome)?.Set(PendingKey, false);
            return true;
        }

        /// <summary>
        /// Marks the dome for a forced clear-and-spawn. It cancels landscape work, persists the
        /// request on the dome's ZDO and prewarms locations.
        /// </summary>
        private static void RequestClear(ShieldGeneratorBiomeChanger dome)
        {
            DomeLandscape.Cancel(dome);
            s_forceSpawn.Add(dome);
            Storage(dome)?.Set(PendingKey, true);
            dome.VegSpawned = false;
            s_pendingClear.Add(dome);
            DomeLocations.Prewarm(dome);
        }

        /// <summary>
        /// Always returns false so callers can return it directly. The first wait for a dome only
        /// arms a 5 second timer; later waits log at most every 15 seconds.
        /// </summary>
        private static bool Waiting(ShieldGeneratorBiomeChanger dome, string reason)
        {
            if (!s_nextWaitLog.TryGetValue(dome, out float nextLog))
            {
                s_nextWaitLog[dome] = Time.time + 5f;
            }
            else if (Time.time >= nextLog)
            {
                Plugin.Log?.LogWarning(Loc.Text("bg_msg_031") + reason);
                s_nextWaitLog[dome] = Time.time + 15f;
            }
            return false;
        }

        /// <summary>
        /// Built once per session. If ZoneSystem is missing, the set stays null and no prefab
        /// counts as listed vegetation.
        /// </summary>
        private static void EnsureVegPrefabs()
        {
            if (s_vegetationPrefabs != null || ZoneSystem.instance == null)
                return;

            s_vegetationPrefabs = new HashSet<int>();
            foreach (ZoneSystem.ZoneVegetation vegetation in ZoneSystem.instance.m_vegetation)
            {
                if (vegetation != null && vegetation.m_prefab != null)
                    s_vegetationPrefabs.Add(vegetation.m_prefab.name.GetStableHashCode());
            }
        }

        private static bool WasTouchedByPlayer(ZDO zdo, GameObject go, GameObject prefab)
        {
            return DomeVegetationProtection.IsProtected(zdo, go, prefab);
        }

        /// <summary>
        /// Starts at most one iterator per dome; its steps run only as EnsureSpawned advances it.
        /// </summary>
        private static void ClearOldVegetation(ShieldGeneratorBiomeChanger dome)
        {
            if (s_clearing.ContainsKey(dome))
                return;
            s_clearing[dome] = ClearOldVegetationSteps(dome).GetEnumerator();
        }

        /// <summary>
        /// Yields once per examined or destroyed ID, and repeatedly while destroyed ZDOs still
        /// exist, so the clear finishes only after they are gone. IDs are snapshotted and each ZDO
        /// is fetched again after a yield, since it may have been removed meanwhile.
        /// </summary>
        private static IEnumerable<int> ClearOldVegetationSteps(ShieldGeneratorBiomeChanger dome)
        {
            dome.VegSpawned = false;
            // Runs on the first MoveNext and delays spawning by 0.5 s, even if the clear stops
            // early below.
            s_readyAfter[dome] = Time.time + 0.5f;
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                yield break;
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
                yield break;
            if (dome.DomeKey == 0L)
                yield break;

            EnsureVegPrefabs();
            Vector3 center = dome.DomeCenter;
            float radius = dome.DomeTargetRadius;
            float radiusSq = radius * radius;

            List<ZDO> found = new List<ZDO>();
            // Searches 4 m beyond the radius.
            CollectSectorZdos(center, radius + 4f, found);
            List<ZDOID> ids = new List<ZDOID>();
            foreach (ZDO zdo in found)
            {
                if (zdo != null)
                    ids.Add(zdo.m_uid);
            }
            found.Clear();

            List<ZDOID> doomed = new List<ZDOID>();
            List<ZDOID> originalIds = new List<ZDOID>();
            foreach (ZDOID id in ids)
            {
                yield return 0;

                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // Skips missing objects, location objects and objects already tagged 2.
                if (zdo == null || zdo.GetLong("biomegen_location_dome", 0L) != 0L || zdo.GetInt(kTag, 0) == 2)
                    continue;

                long owner = NatureOwner(zdo);
                // Objects owned by another dome are left to that dome.
                if (owner != 0L && owner != dome.DomeKey)
                    continue;

                bool owned = owner == dome.DomeKey;
                Vector3 position = zdo.GetPosition();
                float dx = position.x - center.x;
                float dz = position.z - center.z;
                // Owned objects qualify at any distance; others only inside the radius in XZ. With
                // radius 20, dx 12 and dz 16 give 400, which is not above 400, so the object is
                // included.
                if (!owned && dx * dx + dz * dz > radiusSq)
                    continue;

                int hash = zdo.GetPrefab();
                GameObject prefab = ZNetScene.instance.GetPrefab(hash);
                if (prefab == null)
                    continue;

                bool vegetation = s_vegetationPrefabs != null && s_vegetationPrefabs.Contains(hash) ||
                    DomeVegetationProtection.IsWildAttachment(hash);
                bool resource = prefab.GetComponent<TreeBase>() != null ||
                    prefab.GetComponent<MineRock>() != null ||
                    prefab.GetComponent<MineRock5>() != null;
                // Unowned objects must be listed vegetation, a wild attachment, a tree, or a mine
                // rock.
                if (!owned && !vegetation && !resource)
                    continue;

                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                // Touched objects survive: owned ones are released, unowned ones are left
                // untouched.
                if (WasTouchedByPlayer(zdo, instance, prefab))
                {
                    if (owned)
                    {
                        zdo.Set(kTag, 0);
                        zdo.Set(kDome, 0L);
                        zdo.Set("biomegen_nature_dome", 0L);
                    }
                }
                else
                {
                    doomed.Add(id);
                    // Unowned untouched objects belong to the world and are recorded for
                    // restoration.
                    if (!owned)
                        originalIds.Add(id);
                }
            }

            List<ZDO> originals = new List<ZDO>();
            foreach (ZDOID id in originalIds)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null)
                    originals.Add(zdo);
            }
            // Originals are captured before the destroy pass below removes them.
            DomeOriginalVegetation.Capture(dome, originals);

            List<ZDOID> destroyed = new List<ZDOID>();
            foreach (ZDOID id in doomed)
            {
                yield return 0;

                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null)
                    continue;
                GameObject instance = ZNetScene.instance.FindInstance(id);
                // Checked again, since a player may have touched the object during the yields.
                if (WasTouchedByPlayer(zdo, instance, ZNetScene.instance.GetPrefab(zdo.GetPrefab())))
                    continue;

                destroyed.Add(id);
                // The server takes ownership and tags the object 2 before destroying it, so
                // Despawn and the sweep treat it as marked.
                zdo.SetOwner(ZNet.GetUID());
                zdo.Set(kTag, 2);
                GameObject live = ZNetScene.instance.FindInstance(zdo.m_uid);
                if (live != null)
                    ZNetScene.instance.Destroy(live);
                else
                    ZDOMan.instance.DestroyZDO(zdo);
            }

            foreach (ZDOID id in destroyed)
            {
                while (ZDOMan.instance.GetZDO(id) != null)
                    yield return 0;
            }

            Plugin.Log?.LogInfo(Loc.Format("bg_msg_032",
                new object[] { doomed.Count, originals.Count }));
        }

        private static bool TrySpawn(ShieldGeneratorBiomeChanger dome)
        {
            return DomeLandscape.TrySpawn(dome);
        }

        /// <summary>
        /// Local tracking is always dropped. The world changes run only on a server with a dome
        /// key: owned objects within max(effective, previous radius) + 8 are tagged 2 and queued
        /// for UpdatePending, while touched ones are released.
        /// </summary>
        private static void Despawn(ShieldGeneratorBiomeChanger dome, float previousRadius = 0f)
        {
            DomeLandscape.Cancel(dome);
            s_forceSpawn.Remove(dome);
            StopClearing(dome);
            DomeLocationAssets.Release(dome.DomeKey);
            dome.VegSpawned = false;
            s_pendingClear.Remove(dome);
            s_pendingSpawn.RemoveAll(x => x == dome);

            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
                return;
            if (dome.DomeKey == 0L)
                return;

            List<ZDO> zdos = new List<ZDO>();
            DomeLocations.Clear(dome);
            CollectSectorZdos(dome.DomeCenter, Mathf.Max(dome.EffectiveRadius, previousRadius) + 8f, zdos);
            long key = dome.DomeKey;
            foreach (ZDO zdo in zdos)
            {
                if (zdo.GetInt(kTag, 0) == 2 || NatureOwner(zdo) != key)
                    continue;

                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (WasTouchedByPlayer(zdo, instance, prefab))
                {
                    zdo.Set(kTag, 0);
                    zdo.Set(kDome, 0L);
                    zdo.Set("biomegen_nature_dome", 0L);
                }
                else
                {
                    zdo.Set(kTag, 2);
                    zdo.SetOwner(ZNet.GetUID());
                    s_deletions.Enqueue(zdo.m_uid);
                }
            }
        }

        /// <summary>
        /// Counts objects with tag 1 and kDome equal to the key within the effective radius + 8;
        /// "biomegen_nature_dome" is not consulted here.
        /// </summary>
        private static int CountOwned(ShieldGeneratorBiomeChanger dome)
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null)
                return 0;
            if (dome.DomeKey == 0L)
                return 0;

            List<ZDO> zdos = new List<ZDO>();
            CollectSectorZdos(dome.DomeCenter, dome.EffectiveRadius + 8f, zdos);
            long key = dome.DomeKey;
            int count = 0;
            foreach (ZDO zdo in zdos)
            {
                if (zdo.GetInt(kTag, 0) == 1 && zdo.GetLong(kDome, 0L) == key)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Owner key from "biomegen_nature_dome"; when that is absent, kDome for tag-1 objects,
        /// otherwise 0.
        /// </summary>
        private static long NatureOwner(ZDO zdo)
        {
            return zdo.GetLong("biomegen_nature_dome",
                zdo.GetInt(kTag, 0) == 1 ? zdo.GetLong(kDome, 0L) : 0L);
        }

        /// <summary>
        /// True when the view's object is owned by the key, not tagged 2 and not protected.
        /// </summary>
        internal static bool IsReplaceableGenerated(ZNetView view, long key)
        {
            ZDO zdo = view != null ? view.GetZDO() : null;
            return zdo != null &&
                NatureOwner(zdo) == key &&
                zdo.GetInt(kTag, 0) != 2 &&
                !DomeVegetationProtection.IsProtected(zdo, view.gameObject,
                    ZNetScene.instance.GetPrefab(zdo.GetPrefab()));
        }

        /// <summary>
        /// Searches the horizontal half-diagonal of the bounds plus 32: extents 6 and 8 give 10 +
        /// 32 = 42.
        /// </summary>
        internal static bool ClearGeneratedArea(ShieldGeneratorBiomeChanger dome, Bounds bounds)
        {
            List<ZDO> zdos = new List<ZDO>();
            CollectSectorZdos(bounds.center,
                new Vector2(bounds.extents.x, bounds.extents.z).magnitude + 32f, zdos);
            return DomeStructureNature.TryClear(dome.DomeKey, bounds, zdos);
        }

        /// <summary>
        /// Destroys loaded instances still tagged 2 among the ZDOs that DomeDeathSweep.Collect
        /// returns for the current players; does nothing when there are no players.
        /// </summary>
        private static void SweepMarkedForDeath()
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null)
                return;
            List<Player> players = Player.GetAllPlayers();
            if (players == null || players.Count == 0)
                return;

            foreach (ZDO zdo in DomeDeathSweep.Collect(players))
            {
                if (zdo.GetInt(kTag, 0) != 2)
                    continue;
                GameObject instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                if (instance != null)
                    ZNetScene.instance.Destroy(instance);
            }
        }

        /// <summary>
        /// Converts the radius into a count of 64 m zones around the center's zone, rounding up; a
        /// radius of 70 gives 2.
        /// </summary>
        private static void CollectSectorZdos(Vector3 center, float radius, List<ZDO> result)
        {
            Vector2s zone = ZoneSystem.GetZone(center);
            int area = Mathf.CeilToInt(radius / 64f);
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(area, 0, true), result, null);
        }
    }
}
