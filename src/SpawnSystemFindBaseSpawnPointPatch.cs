using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Picks the base spawn point inside an active dome that allows creature spawns when a player is near it.
    /// A random point within the dome radius is tried several times; it must lie inside the spawn system's zone and
    /// pass <see cref="DomeSpawnRules.Validate"/>. If no dome yields a valid point, vanilla placement runs.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "FindBaseSpawnPoint")]
    internal static class SpawnSystem_FindBaseSpawnPoint_Patch
    {
        /// <summary>
        /// Bound once to the private InsideZone so the prefix can call it without reflection on
        /// every spawn.
        /// </summary>
        private static readonly Func<SpawnSystem, Vector3, float, bool> InsideZone =
            AccessTools.MethodDelegate<Func<SpawnSystem, Vector3, float, bool>>(
                AccessTools.Method(typeof(SpawnSystem), "InsideZone"));

        /// <summary>
        /// Returning false skips vanilla and uses the values set here, while returning true runs
        /// vanilla. The out parameters must be assigned on every path.
        /// </summary>
        private static bool Prefix(SpawnSystem __instance,
            SpawnSystem.SpawnData spawn,
            List<Player> allPlayers,
            out Vector3 spawnCenter,
            out Player targetPlayer,
            ref bool __result)
        {
            spawnCenter = Vector3.zero;
            targetPlayer = null;

            // Without players there is no target, so vanilla handles it.
            if (allPlayers == null || allPlayers.Count == 0) return true;

            var generators = ShieldGeneratorBiomeChanger.All;
            for (int i = 0; i < generators.Count; i++)
            {
                ShieldGeneratorBiomeChanger gen = generators[i];
                // Domes that are off or disallow creatures never supply spawn points.
                if (gen == null || !gen.DomeActive || !gen.SpawnCreatures) continue;

                for (int p = 0; p < allPlayers.Count; p++)
                {
                    Player candidate = allPlayers[p];
                    if (candidate == null) continue;
                    float dist = Vector3.Distance(candidate.transform.position, gen.DomeCenter);
                    // Only players within 90 m beyond the radius can pull spawns into this dome.
                    if (dist > gen.DomeRadius + 90f) continue; // far outside any plausible dome shell

                    const int attempts = 20;
                    // Keeps 2 m inside the edge. A 30 m dome samples within 28 m, and tiny domes
                    // still sample within 2 m.
                    float innerR = Mathf.Max(2f, gen.DomeRadius - 2f);
                    for (int attempt = 0; attempt < attempts; attempt++)
                    {
                        Vector2 offset = UnityEngine.Random.insideUnitCircle * innerR;
                        // Height starts at 0. Validate takes the point by ref, and whatever it
                        // leaves becomes spawnCenter.
                        var candidatePoint = new Vector3(gen.DomeCenter.x + offset.x, 0f, gen.DomeCenter.z + offset.y);
                        if (!InsideZone(__instance, candidatePoint, 0f)) continue;
                        if (!DomeSpawnRules.Validate(spawn, ref candidatePoint)) continue;

                        // The first valid point wins, so generators earlier in All and players
                        // earlier in the list are preferred.
                        spawnCenter = candidatePoint;
                        targetPlayer = candidate;
                        __result = true;
                        return false;
                    }
                }
            }

            // After 20 failed attempts for every dome and player pair, vanilla placement runs.
            return true;
        }
    }
}
