using HarmonyLib;

namespace BiomeGenerator
{
    /// <summary>
    /// Turns off automatic snow for pieces standing inside a deep north dome.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "CanHaveSnow", typeof(bool), typeof(bool))]
    internal static class WearNTear_CanHaveSnow_Patch
    {
        private static void Prefix(WearNTear __instance, ref bool __0)
        {
            // Only an incoming true is cleared. A false argument passes through as is.
            if (__0 && ShieldGeneratorBiomeChanger.HasDeepNorthDomeAt(__instance.transform.position))
                __0 = false;
        }
    }
}
