/*
 * Hooks the minimap so that, on start, the dome registry is emptied and the biome map graphic is
 * set up, and each map mode change sets it up again.
 */
using HarmonyLib;

namespace BiomeGenerator
{
    [HarmonyPatch(typeof(Minimap), "Start")]
    internal static class Minimap_Start_Patch
    {
        private static void Postfix(Minimap __instance)
        {
            // Runs before EnsureGraphic, so the graphic is set up against an empty registry.
            DomeRegistry.Clear();
            BiomeMapGraphic.EnsureGraphic(__instance);
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    internal static class Minimap_SetMapMode_Patch
    {
        private static void Postfix(Minimap __instance)
        {
            BiomeMapGraphic.EnsureGraphic(__instance);
        }
    }
}
