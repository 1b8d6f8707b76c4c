/*
 * Harmony patches for heightmap, scene and clutter code. Snow painting runs before heightmap
 * modifiers, and snowdrift registration runs before ZNetScene.Awake; both log exceptions instead
 * of letting them propagate. Creation of the snowdrift prefab bypasses ZNetScene.CreateObject. The
 * ground-info patch levels points inside domes to the heightmap and stores the found point per
 * thread, which DomeClutterTerrain reads to widen altitude limits for clutter matching a dome's
 * overridden biome.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Paints the snow mask onto the heightmap before its modifiers are applied.
    /// </summary>
    [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
    internal static class Heightmap_ApplyModifiers_SnowPaint_Patch
    {
        private static void Prefix(Heightmap __instance)
        {
            try
            {
                VanillaSnowMask.Paint(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(Loc.Text("bg_msg_024") + ex);
            }
        }
    }

    /// <summary>
    /// Registers the snowdrift prefab with the scene before ZNetScene.Awake
    /// builds its prefab lookup.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Snowdrift_Patch
    {
        private static void Prefix(ZNetScene __instance)
        {
            try
            {
                BiomeSnowdrifts.RegisterToScene(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(Loc.Text("bg_msg_025") + ex);
            }
        }
    }

    /// <summary>
    /// Creates snowdrift objects directly. On a server with drift objects disabled
    /// the ZDO is destroyed instead; an instance whose ZNetView did not take the
    /// init ZDO is discarded.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class ZNetScene_CreateObject_DriftFix_Patch
    {
        /// <summary>
        /// Returning true runs the original CreateObject for other prefabs or after an error; false
        /// returns __result instead.
        /// </summary>
        private static bool Prefix(ZNetScene __instance, ZDO zdo, ref GameObject __result)
        {
            try
            {
                GameObject prefab = __instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null || prefab.name != "biomegen_snowdrift") return true;

                if (ZNet.instance != null && ZNet.instance.IsServer() && !BiomeSnowdrifts.kSpawnDriftObjects)
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                    __result = null;
                    return false;
                }

                ZNetView.m_useInitZDO = true;
                ZNetView.m_initZDO = zdo;
                GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
                go.SetActive(true);

                // A ZNetView that takes the init ZDO clears m_initZDO, so a value still set means
                // the instance is discarded and both statics are reset before the next creation.
                if (ZNetView.m_initZDO != null)
                {
                    UnityEngine.Object.Destroy(go);
                    ZNetView.m_initZDO = null;
                    ZNetView.m_useInitZDO = false;
                    __result = null;
                    return false;
                }

                ZNetView.m_useInitZDO = false;
                __result = go;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(Loc.Text("bg_msg_026") + ex);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "GetGroundInfo")]
    internal static class DomeClutterGroundPatch
    {
        /// <summary>
        /// Inside any dome in XZ, the query height is replaced with the heightmap height before the
        /// original runs.
        /// </summary>
        private static void Prefix(ref Vector3 p)
        {
            if (ShieldGeneratorBiomeChanger.InsideAnyDomeXZ(p) &&
                Heightmap.GetHeight(p, out float h)) p.y = h;
        }

        private static void Postfix(Vector3 point, bool __result)
        {
            if (__result) DomeClutterTerrain.Point = point;
        }
    }

    internal static class DomeClutterTerrain
    {
        /// <summary>
        /// Per thread, the last point for which GetGroundInfo succeeded.
        /// </summary>
        [ThreadStatic] internal static Vector3 Point;

        private static bool Transplanted(ClutterSystem.Clutter clutter)
        {
            return ShieldGeneratorBiomeChanger.TryOverrideBiome(Point, out Heightmap.Biome biome) &&
                (clutter.m_biome & biome) != 0;
        }

        /// <summary>
        /// For a matching overridden biome, a non-negative minimum becomes 0; for example, 10
        /// becomes 0, while -5 stays -5.
        /// </summary>
        internal static float Min(ClutterSystem.Clutter clutter)
        {
            return Transplanted(clutter) && clutter.m_minAlt >= 0f ? 0f : clutter.m_minAlt;
        }

        /// <summary>
        /// For a matching overridden biome, a non-negative maximum becomes float.MaxValue; negative
        /// limits are kept.
        /// </summary>
        internal static float Max(ClutterSystem.Clutter clutter)
        {
            return Transplanted(clutter) && clutter.m_maxAlt >= 0f ? float.MaxValue : clutter.m_maxAlt;
        }
    }
}
