using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Diagnostics;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;
namespace BiomeGenerator
{
    // Deepnorth keeps its terrain-native snow. In the neutral band, Valheim's existing
    // TerrainComp channel is the single persistent data layer: red forests and brown
    // plains remain physically unaffected, while every terrain verifies and applies
    // painted snow for valheimBiomeGen on every normal Heightmap rebuild.
    [HarmonyPatch(typeof(TerrainComp), "DoOperation")]
    internal static class DomeSnowOperationPatch
    {
        /// <summary>
        /// Returning false skips vanilla DoOperation. __state tells Postfix whether this patch
        /// already handled the operation. On an exception the operation is marked handled and
        /// skipped, so neither vanilla paint nor track clearing runs on a half-swapped compiler.
        /// </summary>
        private static bool Prefix(TerrainComp __instance, Vector3 pos, Vector3 rot, TerrainOp.Settings modifier, out bool __state)
        {
            __state = false;
            try
            {
                __state = DomeSnowState.TryPaint(__instance, pos, rot, modifier);
                return !__state;
            }
            catch (Exception exception)
            {
                Plugin.Log?.LogError(Loc.Text("bg_msg_063") + exception);
                __state = true;
                return false;
            }
        }

        private static void Postfix(TerrainComp __instance, Vector3 pos, TerrainOp.Settings modifier, bool __state)
        {
            // This runs only when vanilla painted. Stored snow overrides inside the brush are
            // dropped so the vanilla result stays visible.
            if (!__state) DomeSnowState.ClearPaintedTracks(__instance, pos, modifier);
        }
    }

    [HarmonyPatch(typeof(TerrainComp), "Update")]
    internal static class DomeSnowSyncPatch
    {
        private static void Postfix(TerrainComp __instance) => DomeSnowState.Poll(__instance);
    }

    [HarmonyPatch(typeof(Heightmap), "ApplyModifiers")]
    internal static class DomeSnowApplyPatch
    {
        private static void Postfix(Heightmap __instance)
        {
            // This must follow ApplyModifiers, or the vanilla rebuild would overwrite the stored
            // green channel.
            DomeSnowState.Apply(__instance);
            VanillaSnowMask.HideNativeSnowTracks(__instance);
        }
    }
}
