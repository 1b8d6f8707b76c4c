/*
 * Replaces the biome inside a shield generator's dome. Each instance re-reads its settings from
 * its network object every frame, drives the shield's private radius fields to the configured
 * radius, and sits in a static registry. Static queries search that registry to answer whether a
 * point is in a live dome, and which biome it shows. Menu setters write every setting back to the
 * network object, so all clients pick the change up in their next Update. A static scan compares
 * each dome with the state last applied to the terrain and queues padded footprints. These become
 * a de-duplicated heightmap queue drained one chunk per call, plus grass and building-biome
 * resets.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Expects a ZNetView and usually a ShieldGenerator on the same object; Awake caches both, and
    /// Start registers the instance in All unless it is a placement ghost.
    /// </summary>
    public class ShieldGeneratorBiomeChanger : MonoBehaviour
    {
        // Synced state (re-read from the ZDO every frame).
        public Heightmap.Biome SelectedBiome = Heightmap.Biome.Meadows;
        /// <summary>
        /// The stored value also defaults to false, and ReadZdo overwrites this field every frame.
        /// </summary>
        public bool MasterEnabled;          // whole thing off by default
        public bool SpawnCreatures = true;
        /// <summary>
        /// Awake seeds it from the shield's maximum clamped to 10–60; ReadZdo then replaces it with
        /// the stored radius, using this value only as the default when nothing is stored.
        /// </summary>
        public float ConfiguredRadius = 30f; // slider value; shield radius is driven to this

        // Safe range for the generator.
        public const float MinimumRadius = 10f;
        public const float MaximumRadius = 60f;

        /// <summary>
        /// Filled in Start and emptied in OnDestroy; every static query below scans it linearly, so
        /// cost grows with the number of generators.
        /// </summary>
        public static readonly List<ShieldGeneratorBiomeChanger> All = new List<ShieldGeneratorBiomeChanger>();

        // Dome geometry.
        public Vector3 DomeCenter;
        /// <summary>
        /// Live radius read from the shield, which moves gradually, so it lags ConfiguredRadius
        /// after a change and reads 0 while disabled.
        /// </summary>
        public float DomeRadius;
        /// <summary>
        /// Always the configured radius once Update runs; EffectiveRadius takes the larger of this
        /// and DomeRadius so refreshes cover a dome still growing or shrinking.
        /// </summary>
        public float DomeTargetRadius;
        public bool DomeActive;
        /// <summary>
        /// Zero until the server has generated one and the ZDO has synced; zero means no key.
        /// </summary>
        public long DomeKey { get { return m_domeKey; } }
        private long m_domeKey;
        /// <summary>
        /// Counter bumped by RegenerateLandscape; a change takes the same full refresh path as a
        /// biome change.
        /// </summary>
        internal int LandscapeRevision { get { return m_landscapeRevision; } }
        internal bool VegSpawned;

        // Width of the fade at the dome edge, in metres.
        private const float kEdgeFade = 3f;

        // ZDO keys. 'biomegen_' prefix so nothing collides with the shield's own state keys.
        private const string kZdoBiome = "biomegen_biome";
        private const string kZdoEnabled = "biomegen_enabled";
        private const string kZdoDomeKey = "biomegen_domekey";
        private const string kZdoRadius = "biomegen_radius";
        private const string kZdoCreatures = "biomegen_creatures";
        private const string kZdoLandscape = "biomegen_landscape_revision";

        private ZNetView m_nview;
        private ShieldGenerator m_shield;

        // ShieldGenerator keeps its own state in private fields; we drive them through reflection.
        private Traverse m_radiusField;
        /// <summary>
        /// Both stay null without a ShieldGenerator, which is why every write through them uses ?.
        /// </summary>
        private Traverse m_radiusTargetField;

        // ---------------------------------------------------------------
        //  terrain refresh
        // ---------------------------------------------------------------
        // Regenerating a chunk is expensive and has to happen on the main thread, so:
        //  1. When something relevant changes (radius, biome, enabled), queue the dome's footprint.
        //  2. One chunk is repainted per frame.
        // Nothing is repainted while nothing changes.

        private struct RefreshRegion { public Vector3 Center; public float Radius; public bool TerrainOnly; }
        /// <summary>
        /// Footprints collected since the last scan; UpdateTerrainRefresh turns them into heightmap
        /// entries, then clears the list.
        /// </summary>
        private static readonly List<RefreshRegion> s_pending = new List<RefreshRegion>();
        private static readonly Queue<Heightmap>    s_repaint = new Queue<Heightmap>();
        /// <summary>
        /// Mirrors s_repaint so a chunk caught by several footprints or several scans waits in the
        /// queue only once.
        /// </summary>
        private static readonly HashSet<Heightmap>  s_repaintSet = new HashSet<Heightmap>();
        private bool m_ghost;
        /// <summary>
        /// Snapshot of what the terrain was last refreshed for; each scan diffs the live fields
        /// against these.
        /// </summary>
        private bool m_lastAppliedActive;
        private Heightmap.Biome m_lastAppliedBiome;
        private float m_lastAppliedRadius;
        private float m_lastAppliedConfiguredRadius;
        private float m_migrationRadius;   // stored radius above the maximum, clamped on read
        private int m_landscapeRevision;
        private int m_lastLandscapeRevision;

        /// <summary>
        /// Throttles the scan half of UpdateTerrainRefresh to one pass per 0.25 s; draining the
        /// repaint queue is not throttled.
        /// </summary>
        private static float s_nextScan;
        private static float s_nextSnow;
        private static bool s_playerInsideDome;
        /// <summary>
        /// Reflection handles looked up lazily on first use and then reused.
        /// </summary>
        private static FieldInfo s_wntBiomeField;
        private static FieldInfo s_envPeriodField;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_shield = GetComponent<ShieldGenerator>();

            if (m_shield != null)
            {
                m_radiusField = Traverse.Create(m_shield).Field("m_radius");
                m_radiusTargetField = Traverse.Create(m_shield).Field("m_radiusTarget");
            }
            DomeCenter = transform.position;
            // Gives EffectiveRadius a value before the first Update has read the shield or the
            // ZDO.
            DomeTargetRadius = 30f;
            // For example, a shield maximum of 80 becomes 60 here.
            if (m_shield != null) ConfiguredRadius = Mathf.Clamp(m_shield.m_maxShieldRadius, MinimumRadius, MaximumRadius);
        }

        private void Start()
        {
            // Placement ghosts are visualisation only and never cover anything.
            if (Player.IsPlacementGhost(gameObject))
            {
                m_ghost = true;
                enabled = false;
                return;
            }
            All.Add(this);
            ReadZdo();
            // With m_lastAppliedActive false and m_lastAppliedRadius 0, an enabled dome looks
            // newly activated at the first scan, so its footprint is refreshed after loading.
            // Taking the larger of the stored and clamped radius makes a clamped legacy radius
            // register as a change. Example: stored 80 becomes ConfiguredRadius 60, and the first
            // scan sees |80 − 60| > 0.01. It then queues a region sized for 80, so the ring
            // between 60 and 80 is repainted.
            m_lastAppliedActive = false;
            m_lastAppliedBiome = SelectedBiome;
            m_lastAppliedRadius = 0f;
            m_lastAppliedConfiguredRadius = Mathf.Max(ConfiguredRadius, m_migrationRadius);
            m_lastLandscapeRevision = m_landscapeRevision;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Server only: a disabled dome drops its recorded locations. For an enabled dome
                // that needs a refresh, -1 makes the first scan see a revision change and rebuild
                // it.
                if (!MasterEnabled) DomeLocations.Clear(this);
                else if (DomeLocations.NeedsRefresh(this)) m_lastLandscapeRevision = -1;
            }
            if (!MasterEnabled) DomeOriginalVegetation.Resume(this);
        }
        private void OnDestroy()
        {
            // Ghosts never joined All, so there is nothing to remove or repaint.
            if (m_ghost) return;
            All.Remove(this);
            BiomeVegetation.Forget(this);
            // Queued after removal from All, so by the time the chunks repaint, TryOverrideBiome
            // no longer finds this dome.
            QueueRefreshRegion(DomeCenter, EffectiveRadius);
        }
        /// <summary>
        /// Unlike OnDestroy, this leaves the instance in All; it only queues the footprint and
        /// notifies vegetation and snowdrifts.
        /// </summary>
        public void NotifyDestroyedByScene()
        {
            QueueRefreshRegion(DomeCenter, EffectiveRadius);
            BiomeVegetation.OnDomeDestroyed(this);
            BiomeSnowdrifts.OnDomeDestroyed(this);
        }

        // ---------------------------------------------------------------
        //  state
        // ---------------------------------------------------------------

        private void ReadZdo()
        {
            // With no valid network view, the fields keep their last values.
            if (m_nview == null || !m_nview.IsValid()) return;
            ZDO zdo = m_nview.GetZDO();

            SelectedBiome = (Heightmap.Biome)zdo.GetInt(kZdoBiome, (int)Heightmap.Biome.Meadows);
            MasterEnabled = zdo.GetBool(kZdoEnabled, false);
            // The owner pins the stored fuel to the shield's maximum on every read. A missing
            // value reads as -1 and is therefore written.
            if (m_shield != null && m_nview.IsOwner() && zdo.GetFloat(ZDOVars.s_fuel, -1f) != m_shield.m_maxFuel)
                zdo.Set(ZDOVars.s_fuel, (float)m_shield.m_maxFuel);
            float savedRadius = zdo.GetFloat(kZdoRadius, ConfiguredRadius);
            // A stored radius above the current maximum is remembered so the change down to the clamped value is still handled.
            if (savedRadius > MaximumRadius)
                m_migrationRadius = Mathf.Max(m_migrationRadius, savedRadius);
            // Example: stored 75 becomes 60, the owner writes 60 back, and m_migrationRadius keeps
            // 75 for the first scan.
            ConfiguredRadius = Mathf.Clamp(savedRadius, MinimumRadius, MaximumRadius);
            if (m_nview.IsOwner() && savedRadius != ConfiguredRadius)
                zdo.Set(kZdoRadius, ConfiguredRadius);
            SpawnCreatures = zdo.GetBool(kZdoCreatures, true);
            m_landscapeRevision = zdo.GetInt(kZdoLandscape, 0);

            m_domeKey = zdo.GetLong(kZdoDomeKey, 0L);
            // Only the server generates the key, so clients adopt the server's value through the
            // ZDO sync instead of making their own.
            if (m_domeKey == 0 && ZNet.instance != null && ZNet.instance.IsServer())
            {
                m_domeKey = RandomDomeKey();
                zdo.Set(kZdoDomeKey, m_domeKey);
            }
        }

        private void Update()
        {
            // Called every frame, so the ZDO is the source of truth: a local field change survives
            // only if SaveToZDO stored it.
            ReadZdo();

            if (m_shield != null)
            {
                DomeActive = MasterEnabled;
                // No fuel drain at all.
                m_shield.m_fuelPerDamage = 0f;

                // Repeated every frame while off, because the shield would otherwise grow its
                // radius back.
                if (!MasterEnabled)
                {
                    // Collapse the shield and hide its dome while the generator is off.
                    m_radiusField?.SetValue(0f);
                    m_radiusTargetField?.SetValue(0f);
                    if (m_shield.m_shieldDome) m_shield.m_shieldDome.transform.localScale = Vector3.zero;
                }

                // Force it to think its max radius is ours so it never grows.
                m_shield.m_minShieldRadius = ConfiguredRadius;
                m_shield.m_maxShieldRadius = ConfiguredRadius;
                m_shield.m_offWhenNoFuel = true;

                // DomeCenter follows the dome mesh when it exists, otherwise the generator's own
                // transform.
                Transform dome = m_shield.m_shieldDome ? m_shield.m_shieldDome.transform : transform;
                DomeCenter = dome.position;
                // Reads back the radius the shield is animating, or 0 while disabled because of
                // the writes above.
                DomeRadius = m_radiusField != null ? m_radiusField.GetValue<float>() : 30f;
                DomeTargetRadius = ConfiguredRadius;
            }
            else
            {
                // No shield component at all. Fall back to the configured radius directly.
                DomeActive = MasterEnabled;
                // Without a shield the radius jumps straight to the configured value, so
                // RadiusSettled is true at once.
                DomeRadius = MasterEnabled ? ConfiguredRadius : 0f;
                DomeTargetRadius = ConfiguredRadius;
            }
        }
        /// <summary>
        /// The first int fills the high 32 bits. The second is cast to uint so its sign bit does
        /// not smear over them. Zero is reserved for "no key", so it becomes 1.
        /// </summary>
        private static long RandomDomeKey()
        {
            long key = ((long)Random.Range(int.MinValue, int.MaxValue) << 32) | (uint)Random.Range(int.MinValue, int.MaxValue);
            return key != 0 ? key : 1;
        }

        /// <summary>
        /// Settled within 1.5 m below the target; for example, 28.6 against a target of 30 counts
        /// as settled.
        /// </summary>
        public bool RadiusSettled { get { return DomeRadius >= DomeTargetRadius - 1.5f; } }

        public float EffectiveRadius { get { return Mathf.Max(DomeRadius, DomeTargetRadius); } }

        /// <summary>
        /// Vertical cylinder of the live radius, capped DomeRadius above the centre and with no
        /// floor. For a 30 m dome, a point 10 m out and 25 m up is inside, while one 35 m up is
        /// not.
        /// </summary>
        public bool Contains(Vector3 p)
        {
            float dx = DomeCenter.x - p.x, dz = DomeCenter.z - p.z;
            if (dx * dx + dz * dz > DomeRadius * DomeRadius) return false;
            return p.y <= DomeCenter.y + DomeRadius;
        }

        /// <summary>
        /// Same circle as Contains, without the height cap.
        /// </summary>
        public bool ContainsXZ(Vector3 p)
        {
            float dx = DomeCenter.x - p.x, dz = DomeCenter.z - p.z;
            return dx * dx + dz * dz <= DomeRadius * DomeRadius;
        }

        // ---------------------------------------------------------------
        //  queries (used by the patches)
        // ---------------------------------------------------------------

        public static bool InsideAnyDome(Vector3 pos)
        {
            for (int i = 0; i < All.Count; i++)
            {
                ShieldGeneratorBiomeChanger sg = All[i];
                if (sg != null && sg.DomeActive && sg.Contains(pos)) return true;
            }
            return false;
        }
        public static bool InsideAnyDomeXZ(Vector3 pos)
        {
            for (int i = 0; i < All.Count; i++)
            {
                ShieldGeneratorBiomeChanger sg = All[i];
                if (sg != null && sg.DomeActive && sg.ContainsXZ(pos)) return true;
            }
            return false;
        }

        /// <summary>
        /// Used by the snow code to tell whether a point's snow is provided by a north dome.
        /// </summary>
        public static bool HasDeepNorthDomeAt(Vector3 pos)
        {
            for (int i = 0; i < All.Count; i++)
            {
                ShieldGeneratorBiomeChanger sg = All[i];
                if (sg != null && sg.DomeActive && sg.SelectedBiome == Heightmap.Biome.DeepNorth && sg.Contains(pos)) return true;
            }
            return false;
        }

        /// <summary>
        /// Same dome choice, with the edge blend discarded.
        /// </summary>
        public static bool TryOverrideBiome(Vector3 pos, out Heightmap.Biome biome)
        {
            float blend;
            return TryOverrideBiome(pos, out biome, out blend);
        }

        /// <summary>
        /// Memoized: the first request for a biome builds a sector, and later requests return that
        /// same instance.
        /// </summary>
        public static BiomeSector GetSectorFor(Heightmap.Biome biome)
        {
            BiomeSector sector;
            if (!s_sectorCache.TryGetValue(biome, out sector)) { sector = new BiomeSector(null, biome); s_sectorCache[biome] = sector; }
            return sector;
        }

        private static readonly Dictionary<Heightmap.Biome, BiomeSector> s_sectorCache = new Dictionary<Heightmap.Biome, BiomeSector>();

        /// <summary>
        /// Picks the nearest active containing dome by horizontal distance; on a tie, the earlier
        /// entry in All is kept.
        /// </summary>
        public static ShieldGeneratorBiomeChanger FindDome(Vector3 pos)
        {
            ShieldGeneratorBiomeChanger best = null;
            float bestSqr = float.MaxValue;
            foreach (ShieldGeneratorBiomeChanger sg in All)
            {
                if (sg == null || !sg.DomeActive || !sg.Contains(pos)) continue;
                float sqr = new Vector2(pos.x - sg.DomeCenter.x, pos.z - sg.DomeCenter.z).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = sg; }
            }
            return best;
        }

        internal static bool AllowsCreatureSpawn(Vector3 pos)
        {
            // Order of the checks: a blocking recorded location refuses outright. A recorded owner
            // then decides by its active and creature flags. Otherwise the point is dropped to
            // terrain height and tested against the nearest live dome, and no dome means spawning
            // is allowed.
            if (DomeLocations.BlocksInteriorSpawn(pos))
                return false;
            ShieldGeneratorBiomeChanger recorded = DomeLocations.OwnerAt(pos);
            if (recorded != null) return recorded.DomeActive && recorded.SpawnCreatures;
            float height;
            Heightmap.GetHeight(pos, out height);
            pos.y = height;
            ShieldGeneratorBiomeChanger sg = FindDome(pos);
            return sg == null || sg.SpawnCreatures;
        }

        // Like TryOverrideBiome, but also reports where the point sits relative to the dome edge:
        // blend is 0 at the boundary and reaches 1 at kEdgeFade metres inside it, then stays 1.
        // The nearest containing dome wins.
        public static bool TryOverrideBiome(Vector3 pos, out Heightmap.Biome biome, out float blend)
        {
            biome = Heightmap.Biome.None;
            blend = 0f;
            ShieldGeneratorBiomeChanger best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < All.Count; i++)
            {
                ShieldGeneratorBiomeChanger sg = All[i];
                if (sg == null || !sg.DomeActive || !sg.Contains(pos)) continue;
                float dx = sg.DomeCenter.x - pos.x, dz = sg.DomeCenter.z - pos.z;
                float sqr = dx * dx + dz * dz;
                if (sqr < bestSqr) { bestSqr = sqr; best = sg; }
            }
            if (best == null) return false;
            biome = best.SelectedBiome;
            // Only pixels already inside a live dome ever get here, so the sqrt is affordable.
            blend = Mathf.Clamp01((best.DomeRadius - Mathf.Sqrt(bestSqr)) / kEdgeFade);
            return true;
        }

        public static bool HasActiveDomes
        {
            get
            {
                for (int i = 0; i < All.Count; i++)
                {
                    ShieldGeneratorBiomeChanger sg = All[i];
                    if (sg != null && sg.DomeActive) return true;
                }
                return false;
            }
        }

        // Whether any live dome whose biome matches the given mask could touch this heightmap:
        // each dome's effective radius is tested against the chunk's square.
        public static bool AnyDomeOnHeightmap(Heightmap hmap, Heightmap.Biome biome)
        {
            Vector3 c = hmap.transform.position;
            float half = hmap.m_width * hmap.m_scale * 0.5f;
            for (int i = 0; i < All.Count; i++)
            {
                ShieldGeneratorBiomeChanger sg = All[i];
                if (sg == null || !sg.DomeActive) continue;
                // This is a bitwise test, so a mask of all bits accepts any dome whose biome is
                // not None.
                if ((sg.SelectedBiome & biome) == 0) continue;
                float r = sg.EffectiveRadius;
                // Clamping the centre onto the chunk square finds the square's nearest point.
                // Example: chunk centred at 0 with half 32 and a dome at x = 50 gives nx = 32,
                // which is 18 m away, so a 20 m radius touches it.
                float nx = Mathf.Clamp(sg.DomeCenter.x, c.x - half, c.x + half);
                float nz = Mathf.Clamp(sg.DomeCenter.z, c.z - half, c.z + half);
                float dx = sg.DomeCenter.x - nx, dz = sg.DomeCenter.z - nz;
                if (dx * dx + dz * dz <= r * r) return true;
            }
            return false;
        }

        internal static void QueueRefreshRegion(Vector3 center, float radius)
        {
            // Pads by the 3 m fade plus 2 m so chunks along the blended rim are included; a 30 m
            // radius queues a 35 m footprint.
            s_pending.Add(new RefreshRegion { Center = center, Radius = radius + kEdgeFade + 2f, TerrainOnly = false });
        }

        private static void QueueTerrainRepaint(Vector3 center, float radius)
        {
            // Terrain-only footprints repaint chunks but skip the grass and building-biome resets.
            s_pending.Add(new RefreshRegion { Center = center, Radius = radius + kEdgeFade + 2f, TerrainOnly = true });
        }

        internal static void UpdateTerrainRefresh()
        {
            if (s_repaint.Count > 0)
            {
                // Removing the chunk from the set before repainting lets a later footprint queue
                // it again.
                Heightmap hm = s_repaint.Dequeue();
                s_repaintSet.Remove(hm);
                if (hm != null) hm.Poke(0, false);
            }

            if (Time.time < s_nextScan) return;
            s_nextScan = Time.time + 0.25f;

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                bool inside = InsideAnyDome(player.transform.position);
                // The environment is switched instantly only when the local player crosses a dome
                // boundary, not on every scan.
                if (inside != s_playerInsideDome)
                {
                    s_playerInsideDome = inside;
                    if (EnvMan.instance) EnvMan.instance.ForceInstantEnvironmentSwitch();
                }
            }

            // --- sky watchdog ---
            EnvWatchdog();

            for (int i = 0; i < All.Count; i++)
            {
                ShieldGeneratorBiomeChanger sg = All[i];
                if (sg == null) continue;
                // Slider changes are tracked apart from the animated DomeRadius. The footprint
                // covers the larger of the old and new radius, so shrinking also repaints the ring
                // left outside. Vegetation is given the old radius.
                if (Mathf.Abs(sg.m_lastAppliedConfiguredRadius - sg.ConfiguredRadius) > 0.01f)
                {
                    QueueRefreshRegion(sg.DomeCenter, Mathf.Max(sg.m_lastAppliedConfiguredRadius, sg.ConfiguredRadius));
                    BiomeVegetation.OnRadiusChanged(sg, sg.m_lastAppliedConfiguredRadius);
                    sg.m_lastAppliedConfiguredRadius = sg.ConfiguredRadius;
                }
                bool activeChanged  = sg.DomeActive != sg.m_lastAppliedActive;
                // A landscape revision bump is folded into biomeChanged, so a regeneration takes
                // the full refresh path. The snapshot is taken even while inactive, so a bump made
                // then is absorbed rather than replayed on reactivation.
                bool biomeChanged   = sg.DomeActive && (sg.m_lastAppliedBiome != sg.SelectedBiome || sg.m_landscapeRevision != sg.m_lastLandscapeRevision);
                sg.m_lastLandscapeRevision = sg.m_landscapeRevision;
                // The shield moves its radius gradually, so this fires each time the radius drifts
                // more than 1 m from the last applied value; a growing dome repaints in steps.
                bool radiusChanged  = sg.DomeActive && Mathf.Abs(sg.m_lastAppliedRadius - sg.DomeRadius) > 1f;

                // A radius-only change just repaints the terrain.
                if (activeChanged || biomeChanged)
                {
                    QueueRefreshRegion(sg.DomeCenter, sg.EffectiveRadius);
                    // Creature cleanup runs only on a real biome switch while active, not on
                    // activation or a landscape revision.
                    if (sg.DomeActive && sg.m_lastAppliedBiome != sg.SelectedBiome) DomeCreatureCleanup.OnBiomeChanged(sg);
                    BiomeVegetation.OnDomeStateChanged(sg, biomeChanged);
                    BiomeSnowdrifts.OnDomeStateChanged(sg, biomeChanged);
                    sg.m_lastAppliedActive = sg.DomeActive;
                    sg.m_lastAppliedBiome = sg.SelectedBiome;
                }
                else if (radiusChanged)
                {
                    // Radius-only changes queue a terrain-only footprint; only Deep North domes
                    // also get their grass reset, over the larger radius plus the fade.
                    QueueTerrainRepaint(sg.DomeCenter, Mathf.Max(sg.DomeRadius, sg.m_lastAppliedRadius));
                    if (sg.DomeActive && sg.SelectedBiome == Heightmap.Biome.DeepNorth && ClutterSystem.instance)
                        ClutterSystem.instance.ResetGrass(sg.DomeCenter, Mathf.Max(sg.DomeRadius, sg.m_lastAppliedRadius) + kEdgeFade);
                }

                // Recorded even when the full branch ran, so a full refresh also absorbs a pending
                // radius change.
                if (radiusChanged) sg.m_lastAppliedRadius = sg.DomeRadius;
            }

            BiomeSnowdrifts.UpdatePending();

            // Snow build-up on pieces inside north domes, once per second.
            if (Time.time >= s_nextSnow) { s_nextSnow = Time.time + 1.0f; BuildUpDomeSnow(); }

            // Everything below runs only when footprints were queued since the last scan.
            if (s_pending.Count == 0) return;

            // Anything inside a footprint gets queued; single-chunk repaint checks are cheap.
            List<IMonoUpdater> hs = Heightmap.Instances;
            for (int h = 0; h < hs.Count; h++)
            {
                Heightmap hm = hs[h] as Heightmap;
                if (hm == null) continue;
                Vector3 c = hm.transform.position;
                float half = hm.m_width * hm.m_scale * 0.5f;
                for (int r = 0; r < s_pending.Count; r++)
                {
                    RefreshRegion fp = s_pending[r];
                    // Square overlap on each axis, looser than a circle test. The break stops at
                    // the first matching footprint whether or not the chunk was newly added, so
                    // each chunk is queued at most once.
                    if (Mathf.Abs(fp.Center.x - c.x) <= half + fp.Radius && Mathf.Abs(fp.Center.z - c.z) <= half + fp.Radius)
                    {
                        if (!s_repaintSet.Add(hm)) break;
                        s_repaint.Enqueue(hm);
                        break;
                    }
                }
            }

            // WearNTear caches its biome; reset it for pieces inside the refreshed footprints.
            ResetWearNTearBiomes();

            if (ClutterSystem.instance)
            {
                for (int i = 0; i < s_pending.Count; i++)
                {
                    // Terrain-only footprints keep existing grass.
                    if (s_pending[i].TerrainOnly) continue;
                    Vector3 c = s_pending[i].Center;
                    // Floor-clamp so the grass reset lands on the ground.
                    float floor;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(c, out floor)) c.y = floor;
                    ClutterSystem.instance.ResetGrass(c, s_pending[i].Radius);
                }
            }
            // Cleared each scan that reaches here, so a footprint is processed once even while its
            // chunks are still waiting in the queue.
            s_pending.Clear();
        }

        // Forces the environment to be re-evaluated when the camera's biome no longer matches the current one.
        private static void EnvWatchdog()
        {
            if (EnvMan.instance == null || WorldGenerator.instance == null) return;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            Vector3 pos = cam.transform.position;
            Heightmap.Biome domeBiome;
            bool overridden = TryOverrideBiome(pos, out domeBiome);
            Heightmap.Biome current = EnvMan.instance.GetCurrentBiome();
            // The expected biome is the dome's override when the camera is inside a dome,
            // otherwise the world generator's biome at the camera's horizontal position.
            Heightmap.Biome expected = overridden ? domeBiome : WorldGenerator.instance.GetBiome(pos.x, pos.z, 0.02f, false);
            if (current != expected)
            {
                // The field is looked up once by reflection; if it is missing, the write is
                // skipped.
                if (s_envPeriodField == null) s_envPeriodField = AccessTools.Field(typeof(EnvMan), "m_environmentPeriod");
                s_envPeriodField?.SetValue(EnvMan.instance, -1L);
            }
        }

        // Server only: builds up snow on pieces inside active north domes.
        private static void BuildUpDomeSnow()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            List<WearNTear> pieces = WearNTear.GetAllInstances();
            if (pieces == null || pieces.Count == 0) return;
            for (int i = 0; i < All.Count; i++)
            {
                ShieldGeneratorBiomeChanger sg = All[i];
                if (sg == null || !sg.DomeActive || sg.SelectedBiome != Heightmap.Biome.DeepNorth) continue;
                Vector3 center = sg.DomeCenter;
                // Reach is the effective radius plus 2 m, measured horizontally; a 30 m dome
                // reaches 32 m.
                float reachSqr = (sg.EffectiveRadius + 2f) * (sg.EffectiveRadius + 2f);
                for (int p = 0; p < pieces.Count; p++)
                {
                    WearNTear wnt = pieces[p];
                    if (wnt == null || wnt.m_snow == null || wnt.m_snowBuildup >= 1f) continue;
                    Vector3 pos = wnt.transform.position;
                    float dx = pos.x - center.x, dz = pos.z - center.z;
                    if (dx * dx + dz * dz > reachSqr || !wnt.CanHaveSnow(false)) continue;
                    // A bare piece reaches the skip threshold of 1 after 13 passes (13 × 0.08 =
                    // 1.04), about 13 s at one pass per second. A piece inside two north domes
                    // gains twice per pass.
                    wnt.ChangeSnow(0.08f);
                }
            }
        }

        private static void ResetWearNTearBiomes()
        {
            // If the private field cannot be found, building biomes are left untouched.
            if (s_wntBiomeField == null) s_wntBiomeField = AccessTools.Field(typeof(WearNTear), "m_biome");
            if (s_wntBiomeField == null) return;
            List<WearNTear> pieces = WearNTear.GetAllInstances();
            for (int i = 0; i < pieces.Count; i++)
            {
                WearNTear wnt = pieces[i];
                if (wnt == null) continue;
                Vector3 pos = wnt.transform.position;
                for (int r = 0; r < s_pending.Count; r++)
                {
                    if (s_pending[r].TerrainOnly) continue;
                    RefreshRegion region = s_pending[r];
                    float dx = pos.x - region.Center.x, dz = pos.z - region.Center.z;
                    // Pieces up to 5 m beyond a full footprint also get their cached biome cleared
                    // to None.
                    float reach = region.Radius + 5f;
                    if (dx * dx + dz * dz > reach * reach) continue;
                    s_wntBiomeField.SetValue(wnt, Heightmap.Biome.None);
                    // Melt snow that no longer belongs here.
                    if (wnt.m_snowBuildup > 0f && !HasDeepNorthDomeAt(pos)
                        && (InsideAnyDome(pos) || (WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(pos) != Heightmap.Biome.DeepNorth)))
                        wnt.ChangeSnow(-1f);
                    // One matching footprint is enough for each piece.
                    break;
                }
            }
        }

        public void ToggleBiomeMenu()
        {
            if (BiomeRadialMenu.IsOpen) BiomeRadialMenu.Close();
            else BiomeRadialMenu.Show(this);
        }

        // These run locally (from the radial menu). The ZDO write syncs them.
        public void ApplyBiome(Heightmap.Biome biome)
        {
            // An unavailable biome is refused with a centre message, and re-selecting the current
            // biome does nothing, so no refresh is queued.
            if (!BiomeDiscovery.IsAvailable(biome))
            { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.Text("bg_msg_005")); return; }
            if (SelectedBiome == biome) return;
            SelectedBiome = biome;
            SaveToZDO();
            // Queued locally at once; other clients refresh when their scan sees SelectedBiome
            // differ from the last applied biome.
            QueueRefreshRegion(DomeCenter, EffectiveRadius);
            if (EnvMan.instance) EnvMan.instance.ForceInstantEnvironmentSwitch();
        }

        public void SetRadius(float radius)
        {
            float oldRadius = ConfiguredRadius;
            // Example: a request of 75 stores 60. The footprint uses the larger of the old and new
            // radius, so shrinking repaints the ring outside the new radius.
            ConfiguredRadius = Mathf.Clamp(radius, MinimumRadius, MaximumRadius);
            SaveToZDO();
            DomeTargetRadius = ConfiguredRadius;
            // Shield radius is driven directly, DomeRadius/DomeTargetRadius already follow it in Update().
            QueueRefreshRegion(DomeCenter, Mathf.Max(oldRadius, ConfiguredRadius));
        }

        public void SetCreatures(bool enabled)
        {
            SpawnCreatures = enabled;
            SaveToZDO();
        }

        public void SetEnabled(bool enabled)
        {
            MasterEnabled = enabled;
            SaveToZDO();
            // Collapses the shield at once instead of waiting for Update. DomeTargetRadius still
            // holds the configured radius, so EffectiveRadius and the queued footprint span the
            // whole dome.
            if (!enabled)
            {
                DomeActive = false;
                m_radiusField?.SetValue(0f);
                m_radiusTargetField?.SetValue(0f);
                if (m_shield != null && m_shield.m_shieldDome) m_shield.m_shieldDome.transform.localScale = Vector3.zero;
            }
            QueueRefreshRegion(DomeCenter, EffectiveRadius);
        }

        public void RegenerateLandscape()
        {
            if (!DomeActive)
            { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.Text("bg_msg_109")); return; }
            // Only bumps and saves the revision; each client's scan sees the change and runs the
            // full refresh. Refused with a message while inactive.
            m_landscapeRevision++;
            SaveToZDO();
        }

        public string GetInteractionHint()
        {
            string biomeName = Loc.BiomeName(SelectedBiome);
            // The percentage is appended only while the hold progress is above 0.
            int hold = GeneratorInteraction.HoldProgress(this);
            return Loc.Text("bg_msg_110") + biomeName + "</color>" +
                   (MasterEnabled ? Loc.Text("bg_msg_111") : Loc.Text("bg_msg_112")) +
                   Loc.Text("bg_msg_113") + Loc.Format("bg_msg_114", ConfiguredRadius) + Loc.Text("bg_msg_115") + (SpawnCreatures ? Loc.Text("bg_msg_116") : Loc.Text("bg_msg_117")) +
                   Loc.Text("bg_msg_118") + (MasterEnabled ? Loc.Text("bg_msg_119") : Loc.Text("bg_msg_120")) +
                   (hold > 0 ? string.Format(" <color=#FFD56A>{0}%</color>", hold) : "") + Loc.Text("bg_msg_121");
        }

        private void SaveToZDO()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            // Claims ownership when needed, then writes all five settings together, so each setter
            // also republishes the others from local values. On an invalid view nothing is
            // written, and the next ReadZdo keeps the old values.
            if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
            ZDO zdo = m_nview.GetZDO();
            zdo.Set(kZdoBiome, (int)SelectedBiome);
            zdo.Set(kZdoEnabled, MasterEnabled);
            zdo.Set(kZdoRadius, ConfiguredRadius);
            zdo.Set(kZdoCreatures, SpawnCreatures);
            zdo.Set(kZdoLandscape, m_landscapeRevision);
        }
    }
}
