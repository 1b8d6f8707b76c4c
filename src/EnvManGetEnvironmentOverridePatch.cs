using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Replaces the environment override with the dome's environment at the probe position. When the local player is
    /// in an interior, the dome's interior environment is used instead.
    /// <para>
    /// Camera position is used first; fall back to <c>Player.m_localPlayer</c> when no main camera exists.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
    internal static class EnvMan_GetEnvironmentOverride_Patch
    {
        private static void Postfix(ref string __result)
        {
            // The camera position is the probe. The player position is used only when there is no
            // camera, and with neither the vanilla result stays.
            Vector3 probe;
            var cam = Utils.GetMainCamera();
            if (cam != null) probe = cam.transform.position;
            else if (Player.m_localPlayer != null) probe = Player.m_localPlayer.transform.position;
            else return;

            // The interior lookup uses the player's own position, not the probe. If no dome
            // interior matches, the vanilla override is kept and the dome weather is not applied.
            if (Player.m_localPlayer != null && Player.m_localPlayer.InInterior())
            {
                if (DomeInteriorEnvironment.TryGet(Player.m_localPlayer.transform.position, out string interiorEnv))
                    __result = interiorEnv;
                return;
            }

            // When the probe is in no dome, the vanilla override is left unchanged.
            if (DomeWeather.TryGetEnvironment(probe, out EnvSetup env)) __result = env.m_name;
        }
    }
}
