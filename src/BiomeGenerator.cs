/*
 * Redirects the game's biome, sector, lava and height-offset lookups to a dome's replacement biome
 * wherever ShieldGeneratorBiomeChanger reports an override, so terrain queries, spawning and
 * ground colour agree inside a dome. Each Harmony prefix asks TryOverrideBiome or InsideAnyDomeXZ
 * first and only falls through to the original method when no dome applies.
 * DomeSpawnRules.Validate applies spawn-data limits to a dome position. Separate patches take over
 * hover text, interaction and item use on generators that carry the changer component, and make
 * Switch interactions under one report success without running the game's handler.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BiomeGenerator
{
    internal static class DomeSpawnRules
    {
        /// <summary>
        /// Returns true only when every check passes; any failing check returns false at once.
        /// Because p is passed by ref to GetGroundData, the caller's position can come back moved
        /// onto the ground.
        /// </summary>
        public static bool Validate(SpawnSystem.SpawnData spawn, ref Vector3 p)
        {
            Heightmap.Biome biome;
            // No override means the point is outside every dome, so the position is rejected
            // before any ground lookup is done.
            if (!ShieldGeneratorBiomeChanger.TryOverrideBiome(p, out biome))
            {
                return false;
            }
            // The spawn's biome field is a bit mask, so any shared bit is enough. A spawn set for
            // Meadows or Plains passes in a Plains dome.
            if ((spawn.m_biome & biome) == 0)
            {
                return false;
            }

            Heightmap.BiomeArea biomeArea;
            Heightmap hmap;
            Heightmap.Biome additionalBiome;
            Vector3 normal;
            // The dome lookup and the tilt and altitude checks below use the normal and the
            // ground-adjusted p from this call, not the original point.
            ZoneSystem.instance.GetGroundData(ref p, out normal, out additionalBiome, out biomeArea, out hmap);

            // Only spawn inside a dome that allows creature spawning.
            ShieldGeneratorBiomeChanger dome = ShieldGeneratorBiomeChanger.FindDome(p);
            if (dome == null || !dome.SpawnCreatures)
            {
                return false;
            }

            // normal.y is the cosine of the slope angle, so tilt limits in degrees become cosines.
            // With m_maxTilt 30 the limit is about 0.866, and steeper ground falls below it; with
            // m_minTilt 0 the cosine is 1, which normal.y cannot exceed.
            float maxTilt = Mathf.Cos(Mathf.Deg2Rad * spawn.m_maxTilt);
            float minTilt = Mathf.Cos(Mathf.Deg2Rad * spawn.m_minTilt);
            if (normal.y < maxTilt || normal.y > minTilt)
            {
                return false;
            }

            if (ZoneSystem.instance.IsBlocked(p))
            {
                return false;
            }

            // Altitude is measured from a fixed height of 30: a ground point at y 45 gives 15 and
            // must lie within m_minAltitude..m_maxAltitude.
            const float waterLevel = 30f;
            float height = p.y - waterLevel;
            if (height < spawn.m_minAltitude || height > spawn.m_maxAltitude)
            {
                return false;
            }

            // Points within 6 units of a player are rejected.
            if (Player.IsPlayerInRange(p, 6f))
            {
                return false;
            }

            return true;
        }
    }

    // Patch Heightmap.GetBiome
    [HarmonyPatch(typeof(Heightmap), "GetBiome")]
    static class Heightmap_GetBiome_Patch
    {
        /// <summary>
        /// Returning false skips the original method and keeps the override as the result;
        /// returning true runs it unchanged.
        /// </summary>
        static bool Prefix(Vector3 __0, ref Heightmap.Biome __result)
        {
            if (ShieldGeneratorBiomeChanger.TryOverrideBiome(__0, out var overrideBiome))
            {
                __result = overrideBiome;
                return false;
            }
            return true;
        }
    }

    // Patch WorldGenerator.GetBiome(Vector3) for mods/vanilla calls that use WorldGenerator directly
    [HarmonyPatch(typeof(WorldGenerator), "GetBiome", new Type[] { typeof(Vector3) })]
    static class WorldGenerator_GetBiome_Patch
    {
        static bool Prefix(Vector3 __0, ref Heightmap.Biome __result)
        {
            if (ShieldGeneratorBiomeChanger.TryOverrideBiome(__0, out var overrideBiome))
            {
                __result = overrideBiome;
                return false;
            }
            return true;
        }
    }

    // Patch WorldGenerator.GetBiomeSector(Vector3, bool) for mods/vanilla calls that use WorldGenerator directly
    [HarmonyPatch(typeof(WorldGenerator), "GetBiomeSector", new Type[] { typeof(Vector3), typeof(bool) })]
    static class WorldGenerator_GetBiomeSector_Patch
    {
        static bool Prefix(Vector3 __0, ref BiomeSector __result)
        {
            if (ShieldGeneratorBiomeChanger.TryOverrideBiome(__0, out var overrideBiome))
            {
                // The reported sector follows the dome's biome, not the world's, so sector-based
                // checks see the replacement biome.
                __result = ShieldGeneratorBiomeChanger.GetSectorFor(overrideBiome);
                return false;
            }
            return true;
        }
    }

    // Post-patch HaveBiome so BiomeArea-driven spawn/placement checks include our override area.
    [HarmonyPatch(typeof(Heightmap), "HaveBiome")]
    static class Heightmap_HaveBiome_Patch
    {
        /// <summary>
        /// A postfix that can only turn false into true: an area that already has the biome is
        /// never changed, and a dome of that biome on this heightmap adds it.
        /// </summary>
        static void Postfix(Heightmap __instance, ref bool __result, Heightmap.Biome biome)
        {
            if (__result)
            {
                return;
            }

            if (ShieldGeneratorBiomeChanger.AnyDomeOnHeightmap(__instance, biome))
            {
                __result = true;
            }
        }
    }

    // Claims Switch interactions on a biome-changing generator for the local player.
    [HarmonyPatch(typeof(Switch), "Interact")]
    static class Switch_Interact_Patch
    {
        /// <summary>
        /// For the local player on any Switch under a biome changer, the original Switch.Interact
        /// is skipped and success reported; other players and switches run normally.
        /// </summary>
        static bool Prefix(Switch __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (character == Player.m_localPlayer &&
                __instance.GetComponentInParent<ShieldGeneratorBiomeChanger>() != null)
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), "GetHoverText")]
    static class ShieldGenerator_GetHoverText_Patch
    {
        /// <summary>
        /// Last priority and ordering after the named patch let this replacement overwrite other
        /// postfixes' text.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("com.custom.shieldgeneratorcustomizer")]
        static void Postfix(ShieldGenerator __instance, ref string __result)
        {
            ShieldGeneratorBiomeChanger gen = __instance.GetComponent<ShieldGeneratorBiomeChanger>();
            if (gen == null)
            {
                return;
            }

            if (BiomeMenuState.IsOpen)
            {
                // Hover text is blank while the radial menu is open.
                __result = "";
                return;
            }

            __result = Localization.instance.Localize(__instance.m_name) + "\n" + gen.GetInteractionHint();
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), "Interact")]
    static class ShieldGenerator_Interact_Patch
    {
        static bool Prefix(ShieldGenerator __instance, Humanoid user, bool repeat, bool alt, ref bool __result)
        {
            if (__instance.GetComponent<ShieldGeneratorBiomeChanger>() == null)
            {
                return true;
            }

            // The local player gets success without the original Interact running; any other user
            // is refused, and the original is skipped in both cases.
            if (user == Player.m_localPlayer)
            {
                __result = true;
                return false;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), "UseItem")]
    static class ShieldGenerator_UseItem_Patch
    {
        static bool Prefix(ShieldGenerator __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance.GetComponent<ShieldGeneratorBiomeChanger>() == null)
            {
                return true;
            }

            // Every item is refused on a biome-changing generator and the original UseItem is
            // skipped.
            __result = false;
            return false;
        }
    }

    // Post-patch Heightmap.RebuildRenderMesh to recolor ground vertices inside domes
    [HarmonyPatch(typeof(Heightmap), "RebuildRenderMesh")]
    static class Heightmap_RebuildRenderMesh_Patch
    {
        /// <summary>
        /// The render mesh is a private field, read through reflection; if the lookup fails, the
        /// null-conditional below gives null and the patch does nothing.
        /// </summary>
        private static readonly FieldInfo s_renderMesh = AccessTools.Field(typeof(Heightmap), "m_renderMesh");

        static void Postfix(Heightmap __instance)
        {
            // With no active domes the mesh is left untouched.
            if (!ShieldGeneratorBiomeChanger.HasActiveDomes)
            {
                return;
            }

            Mesh mesh = (Mesh)s_renderMesh?.GetValue(__instance);
            if (mesh == null)
            {
                return;
            }

            Color32[] colors = mesh.colors32;
            Vector3[] vertices = mesh.vertices;
            // Recolouring needs one colour per vertex; empty or mismatched arrays leave the mesh
            // as built.
            if (colors.Length == 0 || colors.Length != vertices.Length)
            {
                return;
            }

            Vector3 heightmapPos = __instance.transform.position;
            bool changed = false;

            for (int i = 0; i < vertices.Length; i++)
            {
                // Vertices are offsets from the heightmap's transform position, so adding it gives
                // the world point to test.
                Vector3 worldPos = heightmapPos + vertices[i];
                if (ShieldGeneratorBiomeChanger.TryOverrideBiome(worldPos, out var biome, out var weight))
                {
                    Color newColor = Heightmap.GetBiomeColor(biome);
                    // Blends toward the biome colour by the dome weight: 1 replaces the vertex
                    // colour, 0.5 gives the midpoint.
                    colors[i] = Color32.Lerp(colors[i], newColor, weight);
                    changed = true;
                }
            }

            // SetColors is called only when at least one vertex changed.
            if (changed)
            {
                mesh.SetColors(colors);
            }
        }
    }

    [HarmonyPatch(typeof(Heightmap), "IsLava")]
    static class Heightmap_IsLava_Patch
    {
        /// <summary>
        /// Anywhere inside a dome on the XZ plane reports no lava, whatever the override biome.
        /// </summary>
        static bool Prefix(Vector3 __0, ref bool __result)
        {
            // Inside a dome the ground is never lava.
            if (ShieldGeneratorBiomeChanger.InsideAnyDomeXZ(__0))
            {
                __result = false;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Heightmap), "GetLava")]
    static class Heightmap_GetLava_Patch
    {
        static bool Prefix(Vector3 __0, ref float __result)
        {
            if (ShieldGeneratorBiomeChanger.InsideAnyDomeXZ(__0))
            {
                __result = 0;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Heightmap), "GetHeightOffset")]
    static class Heightmap_GetHeightOffset_Patch
    {
        /// <summary>
        /// Only an AshLands override returns the fixed offset 0.1; other overrides and points
        /// outside domes run the original.
        /// </summary>
        static bool Prefix(Vector3 __0, ref float __result)
        {
            if (ShieldGeneratorBiomeChanger.TryOverrideBiome(__0, out var biome))
            {
                if (biome == Heightmap.Biome.AshLands)
                {
                    __result = 0.1f;
                    return false;
                }
            }
            return true;
        }
    }
}
