/*
 * Around each ShieldGenerator.UpdateShield call, pins the shield's minimum and maximum radius to
 * its dome's configured radius. While the dome's master switch is off, it exposes the generator
 * through DomeShieldControl.Updating. The finalizer restores the previous value, which keeps
 * nested updates and throwing updates consistent.
 */
using HarmonyLib;

namespace BiomeGenerator;

[HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.UpdateShield))]
internal static class DomeShieldUpdatePatch
{
    /// <summary>
    /// Runs after the other listed patch and last among prefixes, so the pinned radius is what
    /// UpdateShield sees.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("com.custom.shieldgeneratorcustomizer")]
    private static void Prefix(ShieldGenerator __instance,
                               out ShieldGenerator __state)
    {
        // The previous value is kept so the finalizer can put it back after a nested call.
        __state = DomeShieldControl.Updating;
        ShieldGeneratorBiomeChanger dome = __instance.GetComponent<ShieldGeneratorBiomeChanger>();
        if (dome == null) return;
        __instance.m_minShieldRadius = dome.ConfiguredRadius;
        __instance.m_maxShieldRadius = dome.ConfiguredRadius;
        if (!dome.MasterEnabled) DomeShieldControl.Updating = __instance;
    }

    private static void Finalizer(ShieldGenerator __state)
    {
        DomeShieldControl.Updating = __state;
    }
}

/// The generator whose UpdateShield runs while its dome is switched off, so GetFuel answers 0.
internal static class DomeShieldControl
{
    internal static ShieldGenerator Updating;
}
