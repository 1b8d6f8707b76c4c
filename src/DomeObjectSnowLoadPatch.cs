/*
 * Runs DomeObjectSnow.Attach on every object ZNetScene instantiates from network data.
 */
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
internal static class DomeObjectSnowLoadPatch
{
    private static void Postfix(GameObject __result)
    {
        DomeObjectSnow.Attach(__result);
    }
}
