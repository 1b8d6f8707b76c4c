/*
 * Makes shields that carry a ShieldGeneratorBiomeChanger report full fuel. While
 * DomeShieldControl.Updating is that same shield, they report none.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System.Diagnostics;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;
namespace BiomeGenerator
{
    [HarmonyPatch(typeof(ShieldGenerator), "GetFuel")]
    internal static class DomeShieldFuelPatch
    {
        private static void Postfix(ShieldGenerator __instance, ref float __result)
        {
            if (__instance.GetComponent<ShieldGeneratorBiomeChanger>() == null) return;
            __result = DomeShieldControl.Updating == __instance ? 0f : __instance.m_maxFuel;
        }
    }
}
