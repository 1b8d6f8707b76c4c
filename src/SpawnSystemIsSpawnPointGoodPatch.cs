using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// For candidates inside some active dome's XZ shell, the result comes from <see cref="DomeSpawnRules.Validate"/>.
    /// Candidates outside every dome fall through unchanged so vanilla respawning between domes still works.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    internal static class SpawnSystem_IsSpawnPointGood_Patch
    {
        private static bool Prefix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
        {
            // Returning true lets the vanilla check run with the candidate untouched.
            if (!ShieldGeneratorBiomeChanger.InsideAnyDomeXZ(spawnPoint)) return true;

            // Validate may move spawnPoint, and the ref parameter passes that change back to the
            // caller.
            __result = DomeSpawnRules.Validate(spawn, ref spawnPoint);
            // The vanilla check is skipped, so __result is final.
            return false;
        }
    }
}
