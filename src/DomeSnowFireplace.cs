/*
 * Lets fires with a snow melter melt snow on the native dome outside Deepnorth. A Harmony postfix
 * on Fireplace.Awake attaches one DomeSnowFireplace to each fireplace that has m_snowMelter. Its
 * Update throttles itself to the fireplace's melt interval and, only on the owning peer, calls the
 * game's private UpdateSnowMelt through a cached delegate.
 */
using HarmonyLib;
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;
namespace BiomeGenerator
{
    internal sealed class DomeSnowFireplace : MonoBehaviour
    {
        private static readonly Action<Fireplace> Melt = AccessTools.MethodDelegate<Action<Fireplace>>(
            AccessTools.Method(typeof(Fireplace), "UpdateSnowMelt"));

        private Fireplace fireplace;
        private float nextMelt;

        private void Awake()
        {
            fireplace = GetComponent<Fireplace>();
        }

        private void Update()
        {
            if (fireplace == null || !fireplace.isActiveAndEnabled || fireplace.m_snowMelter == null ||
                Time.time < nextMelt) return;

            // The next check time is set before the location checks, so a fire outside local snow
            // also waits between checks. The wait is never under one second: an interval of 0.5
            // becomes 1.
            nextMelt = Time.time + Mathf.Max(1f, fireplace.m_snowMelterInterval);
            Vector3 position = transform.position;
            if (WorldGenerator.IsDeepnorth(position.x, position.z) ||
                !NativeDeepNorthSnow.IsLocalSnow(position)) return;

            ZNetView view = fireplace.GetComponent<ZNetView>();
            // Only the ZDO owner runs the melt, so one peer acts for each fire.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            // A fire placed directly on the native dome changes the visible terrain
            // physically during normal instantiation. Distant Deepnorth heat sources
            // remain inert because snowMelterRange is empty there.
            Melt(fireplace);
        }
    }

    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class DomeSnowFireplacePatch
    {
        private static void Postfix(Fireplace __instance)
        {
            if (__instance.m_snowMelter != null && __instance.GetComponent<DomeSnowFireplace>() == null)
                __instance.gameObject.AddComponent<DomeSnowFireplace>();
        }
    }
}
