/*
 * Points the prefab's WearNTear fragment roots at the listed model parts and turns on automatic
 * fragments. Names are matched case-insensitively, and a part counts only if a MeshFilter exists
 * under it. If no part matches, the whole model becomes the single root. The destroyed-effect list
 * is then rebuilt without any prefab whose name contains "shieldgenerator", unless that name
 * starts with "sfx".
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BiomeGenerator;

/// <summary>Model parts that break off as fragments when the generator is
/// destroyed; the shield generator's own destruction effects are dropped.</summary>
internal static class GeneratorFragments
{
    private static readonly HashSet<string> Parts = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cylinder.009", "Cylinder.018", "Cylinder.019", "Cylinder.020",
        "Cylinder.011", "Cylinder.012", "Cylinder.013"
    };

    internal static void Configure(GameObject prefab, GameObject model)
    {
        WearNTear wnt = prefab.GetComponent<WearNTear>();
        if (wnt == null || model == null)
            return;

        List<GameObject> panels = new List<GameObject>();
        foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
            if (Parts.Contains(child.name) && child.GetComponentInChildren<MeshFilter>(true) != null)
                panels.Add(child.gameObject);
        // An empty list would leave the generator with no fragment roots, so the whole model is
        // used instead.
        if (panels.Count == 0)
        {
            Plugin.Log?.LogWarning(Loc.Text("bg_msg_067"));
            panels.Add(model);
        }

        wnt.m_fragmentRoots = panels.ToArray();
        wnt.m_autoCreateFragments = true;
        var keptEffects = new List<EffectList.EffectData>();
        foreach (EffectList.EffectData effect in wnt.m_destroyedEffect.m_effectPrefabs)
        {
            // A missing effect prefab maps to an empty name, which never contains the search text,
            // so that entry is kept.
            string name = effect.m_prefab != null ? effect.m_prefab.name : "";
            if (name.IndexOf("shieldgenerator", StringComparison.OrdinalIgnoreCase) < 0 ||
                name.StartsWith("sfx", StringComparison.OrdinalIgnoreCase))
                keptEffects.Add(effect);
        }
        wnt.m_destroyedEffect = new EffectList { m_effectPrefabs = keptEffects.ToArray() };
        Plugin.Log?.LogInfo(Loc.Text("bg_msg_068") + panels.Count + Loc.Text("bg_msg_069"));
    }
}
