using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Notifies a dome generator and removes it from the registry before the scene destroys its GameObject.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy), new[] { typeof(GameObject) })]
    internal static class ZNetScene_Destroy_Patch
    {
        private static void Prefix(GameObject go)
        {
            // Null objects and objects without a dome generator go to the original Destroy
            // untouched.
            if (go == null) return;
            var gen = go.GetComponent<ShieldGeneratorBiomeChanger>();
            if (gen == null) return;
            // This runs before the original Destroy, while the component still exists.
            gen.NotifyDestroyedByScene();
            DomeRegistry.Remove(gen.DomeKey);
        }
    }
}
