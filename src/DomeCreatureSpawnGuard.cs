using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Last check at the spawn site: a creature spawn is skipped when
    /// <see cref="ShieldGeneratorBiomeChanger.AllowsCreatureSpawn"/> rejects the spawn point.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class DomeCreatureSpawnGuard
    {
        /// <summary>
        /// Harmony prefix: returning false skips the original Spawn, so nothing spawns at a
        /// rejected point.
        /// </summary>
        private static bool Prefix(Vector3 spawnPoint)
        {
            return ShieldGeneratorBiomeChanger.AllowsCreatureSpawn(spawnPoint);
        }
    }
}
