/*
 * Wraps four spawner and plant-growth methods in a dome-location scope. The prefix opens the scope
 * for the component being run and hands its context to the finalizer through Harmony's state slot.
 * A finalizer rather than a postfix is used, so the scope is closed even when the patched method
 * throws.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator;

[HarmonyPatch]
internal static class DomeLocationSpawnerCapture
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn));
        yield return AccessTools.Method(typeof(SpawnArea), nameof(SpawnArea.SpawnOne));
        yield return AccessTools.Method(typeof(TriggerSpawner), nameof(TriggerSpawner.Spawn));
        yield return AccessTools.Method(typeof(Plant), nameof(Plant.Grow));
    }

    private static void Prefix(Component __instance, out DomeLocationContext __state)
    {
        DomeLocations.BeginSpawnerScope(__instance, out __state);
    }

    private static void Finalizer(DomeLocationContext __state)
    {
        DomeLocations.EndSpawnerScope(__state);
    }
}
