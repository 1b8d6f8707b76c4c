/*
 * Keeps dome interiors free of wild life while leaving player-made things alone, and sizes
 * interior environment zones for locations placed inside a dome. Harmony patches change clutter
 * altitude limits, block creature spawners, and carry origin tags from a plant to what it grows
 * into. DomeCreatureCleanup removes wild creatures already inside a dome when its biome changes.
 * DomeDeathSweep gathers the objects near a set of players. DomeInteriorEnvironment keeps a
 * registry of interior components that share bounds by location key, and DomeInteriorShellPatch
 * reads those bounds to show or hide exterior meshes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator;

[HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
internal static class DomeClutterAltitudePatch
{
    /// <summary>
    /// Swaps each load of the clutter's min and max altitude for a static call, so the call takes
    /// the Clutter reference the field load would have popped and leaves a float in its place.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Exactly one load of each field is expected, which is why the check after the loop wants
        // a count of 2.
        int replaced = 0;
        foreach (CodeInstruction code in instructions)
        {
            if (code.LoadsField(AccessTools.Field(typeof(ClutterSystem.Clutter), "m_minAlt")))
            {
                code.opcode = OpCodes.Call;
                code.operand = AccessTools.Method(typeof(DomeClutterTerrain), nameof(DomeClutterTerrain.Min));
                replaced++;
            }
            else if (code.LoadsField(AccessTools.Field(typeof(ClutterSystem.Clutter), "m_maxAlt")))
            {
                code.opcode = OpCodes.Call;
                code.operand = AccessTools.Method(typeof(DomeClutterTerrain), nameof(DomeClutterTerrain.Max));
                replaced++;
            }

            // Every instruction is yielded, including the ones changed in place, so the method
            // body keeps its order and branch targets.
            yield return code;
        }

        // Valheim changes this method occasionally. Refuse the patch loudly rather than leaving a
        // half-cleared protected area after an update.
        if (replaced != 2)
            throw new InvalidOperationException(Loc.Text("bg_msg_033") + replaced);
    }
}

internal static class DomeCreatureCleanup
{
    /// <summary>
    /// Server-only pass. Hosts that allow spawning, and inactive domes, return before any lookup.
    /// </summary>
    internal static void OnBiomeChanged(ShieldGeneratorBiomeChanger dome)
    {
        if (dome.SpawnCreatures || !dome.DomeActive || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            return;
        }

        List<ZDO> sector = new();
        // Zones are 64 m wide, so the search radius in zones is the dome radius over 64, rounded
        // up, plus one. A 100 m dome gives ceil(1.5625) + 1 = 3.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(dome.DomeCenter), new SimulationDistance(Mathf.CeilToInt(dome.EffectiveRadius / 64f) + 1, 0), sector);
        int removed = 0;

        foreach (ZDO zdo in sector)
        {
            // Where domes overlap, an object belongs only to the dome FindDome picks for its
            // position, so one dome never clears another's creatures.
            if (!dome.Contains(zdo.GetPosition()) || ShieldGeneratorBiomeChanger.FindDome(zdo.GetPosition()) != dome)
            {
                continue;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Character? creature = prefab != null ? prefab.GetComponent<Character>() : null;
            // Only prefabs with a Character count. Players, tamed creatures and anything with a
            // nonzero creator are kept.
            if (creature == null || creature.IsPlayer() || zdo.GetBool(ZDOVars.s_tamed, false) || zdo.GetLong(ZDOVars.s_creator, 0L) != 0)
            {
                continue;
            }

            GameObject? instance = ZNetScene.instance.FindInstance(zdo.m_uid);
            Character? character = instance != null ? instance.GetComponent<Character>() : null;
            // The live instance is checked too, since it may be tamed even when its ZDO flag is
            // not set yet.
            if (character != null && (character.IsPlayer() || character.IsTamed()))
            {
                continue;
            }

            // The server takes ownership before destroying, whether or not the object is loaded.
            zdo.SetOwner(ZNet.GetUID());
            if (instance != null)
            {
                // A loaded creature is destroyed through the scene; one with no instance is
                // removed as a bare ZDO.
                ZNetScene.instance.Destroy(instance);
                removed++;
            }
            else
            {
                ZDOMan.instance.DestroyZDO(zdo);
                removed++;
            }
        }

        if (removed > 0)
            Plugin.Log?.LogInfo(Loc.Format("bg_msg_034", removed));
    }
}

[HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
internal static class DomeFixedCreatureGuard
{
    /// <summary>
    /// Returning false skips the original spawn, and the null result tells callers nothing was
    /// spawned.
    /// </summary>
    private static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
    {
        if (ShieldGeneratorBiomeChanger.AllowsCreatureSpawn(__instance.transform.position))
        {
            return true;
        }

        __result = null!;
        return false;
    }
}

[HarmonyPatch(typeof(SpawnArea), "FindSpawnPoint")]
internal static class DomeSpawnAreaGuard
{
    /// <summary>
    /// Turns a found spawn point into a failure when the dome forbids creatures there. Points
    /// already rejected are left as they are.
    /// </summary>
    private static void Postfix(Vector3 point, ref bool __result)
    {
        if (__result && !ShieldGeneratorBiomeChanger.AllowsCreatureSpawn(point))
        {
            __result = false;
        }
    }
}

[HarmonyPatch(typeof(TriggerSpawner), "Spawn")]
internal static class DomeTriggeredCreatureGuard
{
    /// <summary>
    /// Same guard as the fixed spawner, but the skipped spawn reports false.
    /// </summary>
    private static bool Prefix(TriggerSpawner __instance, ref bool __result)
    {
        if (ShieldGeneratorBiomeChanger.AllowsCreatureSpawn(__instance.transform.position))
        {
            return true;
        }

        __result = false;
        return false;
    }
}

internal static class DomeCultivatedGround
{
    /// <summary>
    /// Returns whether the ground at a point is painted as cultivated. An edited terrain-compiler
    /// override takes precedence over the heightmap's base paint.
    /// </summary>
    internal static bool IsCultivated(Vector3 point)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(point);
        if (heightmap == null)
        {
            return false;
        }

        TerrainComp? compiler = TerrainComp.FindTerrainCompiler(heightmap.transform.position);
        // When the reflected fields are not found, Paint is null and the override branch is
        // skipped.
        if (compiler != null && Paint?.GetValue(compiler) is Color[] overridePaint)
        {
            bool[]? edited = Modified?.GetValue(compiler) as bool[];
            heightmap.WorldToVertexMask(point, out int overrideX, out int overrideZ);
            // Vertices run (width + 1) per row. With width 64, x = 3 and z = 2 give index 2 × 65 +
            // 3 = 133.
            int overrideIndex = (overrideZ * (heightmap.m_width + 1)) + overrideX;
            if (edited != null && overrideX >= 0 && overrideZ >= 0 && overrideX <= heightmap.m_width && overrideZ <= heightmap.m_width && overrideIndex < overridePaint.Length && overrideIndex < edited.Length && edited[overrideIndex])
            {
                // A compiler override wins even when its green channel is low.  Without an edit,
                // continue to the base paint mask below.
                return Cultivation(overridePaint[overrideIndex]);
            }
        }

        Heightmap.Biome biome = heightmap.GetBiome(point);
        // The biome exclusion applies only to the base mask, not to a compiler override.
        if (biome is Heightmap.Biome.Mountain or Heightmap.Biome.DeepNorth)
        {
            return false;
        }

        heightmap.WorldToVertexMask(point, out int x, out int z);
        return Cultivation(heightmap.GetPaintMask(x, z));
    }

    /// <summary>
    /// Mostly green with weak red and blue. (0.2, 0.9, 0.1) passes; (0.6, 0.9, 0) fails on red.
    /// </summary>
    private static bool Cultivation(Color color) =>
        color.g > .5f && color.g <= 1.001f && color.r < .5f && color.b < .5f;

    private static readonly System.Reflection.FieldInfo? Paint = typeof(TerrainComp).GetField("m_paintMask", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.FieldInfo? Modified = typeof(TerrainComp).GetField("m_modifiedPaint", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
}

[HarmonyPatch(typeof(Plant), "Grow")]
internal static class DomeCultivation
{
    /// <summary>
    /// Reads the plant's origin tags before the original runs and passes them to the postfix
    /// through __state. With no ZDO, the default state is all zero and false.
    /// </summary>
    private static void Prefix(Plant __instance, out Origin __state)
    {
        ZDO? zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
        __state = default;
        if (zdo == null)
        {
            return;
        }

        __state.Creator = zdo.GetLong(ZDOVars.s_creator, 0L);
        // The nature-dome key is preferred, with the older dome key as fallback.
        __state.Dome = zdo.GetLong("biomegen_nature_dome", zdo.GetLong("biomegen_dome", 0L));
        __state.Location = zdo.GetLong("biomegen_location_dome", 0L);
        __state.Biome = zdo.GetInt("biomegen_location_biome", 0);
        __state.Generated = zdo.GetInt("biomegen_veg", 0) != 0 || __state.Dome != 0 || __state.Location != 0;
        // && binds tighter than ||, so a stored cultivated flag counts only with the v2 marker,
        // while any creator counts on its own.
        __state.Cultivated = zdo.GetBool("biomegen_cultivated", false) && zdo.GetBool("biomegen_plant_origin_v2", false) || __state.Creator != 0;
        if (!__state.Generated && !__state.Cultivated)
        {
            // The ground is consulted only for plants with no generated or cultivated tag.
            __state.Cultivated = DomeCultivatedGround.IsCultivated(__instance.transform.position);
        }
    }

    private static void Postfix(GameObject __result, Origin __state)
    {
        ZDO? zdo = __result != null ? __result.GetComponent<ZNetView>()?.GetZDO() : null;
        if (zdo == null)
        {
            return;
        }

        // Generated origin wins over cultivated ground or flags unless a creator is set.
        bool cultivated = __state.Creator != 0 || (!__state.Generated && __state.Cultivated);
        zdo.Set("biomegen_cultivated", cultivated);
        // The v2 marker is written every time, so the cultivated flag on the grown object is
        // trusted on the next growth.
        zdo.Set("biomegen_plant_origin_v2", true);
        if (__state.Creator != 0)
        {
            zdo.Set(ZDOVars.s_creator, __state.Creator);
        }

        // Cultivated results return here, so they never receive dome or location tags.
        if (cultivated)
        {
            return;
        }

        // Both dome keys are written, so either lookup in the prefix finds the dome again.
        if (__state.Dome != 0)
        {
            zdo.Set("biomegen_veg", 1);
            zdo.Set("biomegen_dome", __state.Dome);
            zdo.Set("biomegen_nature_dome", __state.Dome);
        }

        if (__state.Location != 0)
        {
            zdo.Set("biomegen_location_dome", __state.Location);
            zdo.Set("biomegen_location_biome", __state.Biome);
            DomeLocations.ResumeCleanup(__result);
        }
    }

    internal struct Origin
    {
        internal long Creator;
        internal long Dome;
        internal long Location;
        internal int Biome;
        internal bool Generated;
        internal bool Cultivated;
    }
}

internal static class DomeDeathSweep
{
    /// <summary>
    /// Queries each distinct player zone once, then drops ZDOs found more than once where areas
    /// overlap. ZDOMan.instance must exist. The returned list is the shared Result buffer, cleared
    /// on the next call.
    /// </summary>
    internal static List<ZDO> Collect(List<Player> players)
    {
        Raw.Clear();
        Result.Clear();
        Sectors.Clear();
        Seen.Clear();
        foreach (Player player in players)
        {
            if (player == null)
            {
                continue;
            }

            Vector2s zone = ZoneSystem.GetZone(player.transform.position);
            if (Sectors.Add(zone))
            {
                // Near distance is one zone wider than the game's original setting.
                ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(SimulationDistance.OriginalDistance.NearSimulationDistance + 1, SimulationDistance.OriginalDistance.FarSimulationDistance), Raw);
            }
        }

        foreach (ZDO zdo in Raw)
        {
            if (Seen.Add(zdo.m_uid))
            {
                Result.Add(zdo);
            }
        }

        Raw.Clear();
        return Result;
    }

    private static readonly List<ZDO> Raw = new();
    private static readonly List<ZDO> Result = new();
    private static readonly HashSet<Vector2s> Sectors = new();
    private static readonly HashSet<ZDOID> Seen = new();
}

internal sealed class DomeInteriorEnvironment : MonoBehaviour
{
    /// <summary>
    /// Registry of live components, kept by Awake and OnDestroy, that Combined and TryGet scan.
    /// </summary>
    private static readonly List<DomeInteriorEnvironment> All = new();
    private string environment = null!;
    private long key;
    private Bounds bounds;
    private bool valid;
    private float next;

    /// <summary>
    /// Only objects with a Location or DungeonGenerator get the component. Clearing next makes the
    /// following Update run at once.
    /// </summary>
    internal static void Attach(GameObject? obj)
    {
        if (obj == null || obj.GetComponent<Location>() == null && obj.GetComponent<DungeonGenerator>() == null)
        {
            return;
        }

        DomeInteriorEnvironment component = obj.GetComponent<DomeInteriorEnvironment>() ?? obj.AddComponent<DomeInteriorEnvironment>();
        Location location = obj.GetComponent<Location>();
        if (location != null && location.m_hasInterior)
        {
            component.environment = location.m_interiorEnvironment;
        }

        component.next = 0;
        component.Update();
    }

    private void Awake() => All.Add(this);

    private void OnDestroy() => All.Remove(this);

    /// <summary>
    /// Runs at most every half second. It reloads the location key and rebuilds bounds from
    /// interior renderers, then resizes interior zones.
    /// </summary>
    private void Update()
    {
        if (Time.time < next)
        {
            return;
        }
        next = Time.time + .5f;
        key = GetComponentInParent<ZNetView>()?.GetZDO()?.GetLong("biomegen_location_dome", 0) ?? 0;

        valid = false;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
        {
            // Renderers under an EnvZone are skipped so a resized zone's own meshes do not feed
            // the bounds it is sized from.
            if (renderer is ParticleSystemRenderer || renderer.GetComponentInParent<EnvZone>() != null || !Character.InInterior(renderer.bounds.center))
            {
                continue;
            }
            if (!valid)
            {
                bounds = renderer.bounds;
                valid = true;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        if (!Combined(out Bounds combined, out string _))
        {
            return;
        }

        foreach (EnvZone zone in GetComponentsInChildren<EnvZone>(true))
        {
            if (!Character.InInterior(zone.transform.position) || zone.m_exteriorMesh == null)
            {
                continue;
            }

            Vector3 worldScale = zone.transform.lossyScale;
            Vector3 scale = zone.transform.localScale;
            // Multiplying local scale by target over world scale sets the world x size to the
            // target, at least 64. Bounds 40 wide give max(64, 56) = 64; bounds 100 wide give 116.
            // The 0.001 floor avoids dividing by zero.
            scale.x *= Mathf.Max(64, combined.size.x + 16) / Mathf.Max(.001f, Mathf.Abs(worldScale.x));
            scale.z *= Mathf.Max(64, combined.size.z + 16) / Mathf.Max(.001f, Mathf.Abs(worldScale.z));
            zone.transform.localScale = scale;
            Vector3 position = zone.transform.position;
            // The zone is centred on the bounds in x and z; its height stays unchanged.
            position.x = combined.center.x;
            position.z = combined.center.z;
            zone.transform.position = position;
        }
    }

    /// <summary>
    /// Merges this component's bounds with those of every registered sibling sharing its nonzero
    /// location key. A sibling's nonempty environment name replaces the current one, so the last
    /// such sibling wins. Success needs both some bounds and a name.
    /// </summary>
    private bool Combined(out Bounds combined, out string name)
    {
        combined = bounds;
        bool any = valid;
        name = environment;
        if (key != 0)
        {
            // Combine every sibling that belongs to the same location.
            foreach (DomeInteriorEnvironment other in All)
            {
                if (other == null || other == this || other.key != key)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(other.environment))
                {
                    name = other.environment;
                }
                if (!other.valid)
                {
                    continue;
                }

                if (!any)
                {
                    combined = other.bounds;
                    any = true;
                }
                else
                {
                    combined.Encapsulate(other.bounds);
                }
            }
        }

        return any && !string.IsNullOrEmpty(name);
    }

    /// <summary>
    /// Returns the name of the first component whose widened combined bounds hold an interior
    /// point.
    /// </summary>
    internal static bool TryGet(Vector3 point, out string? environmentName)
    {
        environmentName = null;
        if (!Character.InInterior(point))
        {
            return false;
        }

        foreach (DomeInteriorEnvironment component in All)
        {
            if (component == null || !component.Combined(out Bounds combined, out string name))
            {
                continue;
            }

            // Expand grows the total size, so each side moves out 2 m horizontally and 6 m
            // vertically.
            combined.Expand(new Vector3(4, 12, 4));
            if (combined.Contains(point))
            {
                environmentName = name;
                return true;
            }
        }
        return false;
    }

    internal bool Contains(Vector3 point)
    {
        if (!Combined(out Bounds combined, out string _))
        {
            return false;
        }

        combined.Expand(new Vector3(4, 12, 4));
        return combined.Contains(point);
    }
}

[HarmonyPatch(typeof(EnvZone), "Update")]
internal static class DomeInteriorShellPatch
{
    /// <summary>
    /// Hides a zone's exterior mesh unless the local player is inside the owning component's
    /// widened bounds; with no local player it is always hidden.
    /// </summary>
    private static void Postfix(EnvZone __instance)
    {
        DomeInteriorEnvironment? owner = __instance.GetComponentInParent<DomeInteriorEnvironment>();
        if (owner == null || __instance.m_exteriorMesh == null || !Character.InInterior(__instance.transform.position))
        {
            return;
        }

        __instance.m_exteriorMesh.forceRenderingOff = Player.m_localPlayer == null || !owner.Contains(Player.m_localPlayer.transform.position);
    }
}
