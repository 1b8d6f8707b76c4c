/*
 * Disables every looping AudioSource on the generator prefab, together with its ZSFX, and stops
 * each one. It then clones the mist ground torch's ZSFX that has a clip named MistTorch_Loop into
 * an inactive holder child and attaches GeneratorAudio, which points at that holder. At runtime
 * LateUpdate turns the holder on only while the sibling ShieldGeneratorBiomeChanger is enabled,
 * dome-active and master-enabled, and the object is not a placement ghost. OnDisable turns the
 * holder off.
 */
using Jotunn.Managers;
using UnityEngine;

namespace BiomeGenerator;

/// <summary>
/// Silences the generator's own looping sounds and plays a slightly louder
/// copy of the mist torch loop while the dome is active and powered.
/// </summary>
public sealed class GeneratorAudio : MonoBehaviour
{
    public GameObject LoopObject;
    private ShieldGeneratorBiomeChanger m_generator;

    internal static void Configure(GameObject prefab)
    {
        foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
        {
            // One-shot sources are left untouched; only looping ones are silenced.
            if (!source.loop)
                continue;
            ZSFX z = source.GetComponent<ZSFX>();
            if (z != null)
                z.enabled = false;
            source.playOnAwake = false;
            source.Stop();
            source.enabled = false;
        }

        GameObject torchPrefab = PrefabManager.Instance.GetPrefab("piece_groundtorch_mist");
        ZSFX ground = null;
        if (torchPrefab != null)
            foreach (ZSFX candidate in torchPrefab.GetComponentsInChildren<ZSFX>(true))
                foreach (AudioClip clip in candidate.m_audioClips)
                    if (clip != null && clip.name == "MistTorch_Loop")
                        ground = candidate;
        if (ground == null)
        {
            Plugin.Log.LogError(Loc.Text("bg_msg_066"));
            return;
        }

        GameObject holder = new GameObject("BiomeGenerator_MistTorch_Loop");
        // The holder is made inactive before the copy is parented under it, so the cloned sound
        // cannot play on its own. The holder's active flag then becomes the single switch that
        // LateUpdate flips.
        holder.SetActive(false);
        holder.transform.SetParent(prefab.transform, false);
        GameObject copy = Object.Instantiate(ground.gameObject, holder.transform, false);
        ZSFX fx = copy.GetComponent<ZSFX>();
        // Scaling both bounds by 1.2 keeps their ratio: a range of 0.5 to 1.0 becomes 0.6 to 1.2.
        fx.m_minVol *= 1.2f;
        fx.m_maxVol *= 1.2f;
        copy.transform.localPosition = Vector3.zero;
        copy.SetActive(true);
        prefab.AddComponent<GeneratorAudio>().LoopObject = holder;
    }

    private void LateUpdate()
    {
        if (LoopObject == null)
            return;
        if (m_generator == null)
            m_generator = GetComponent<ShieldGeneratorBiomeChanger>();
        bool active = m_generator != null && m_generator.enabled &&
                      m_generator.DomeActive && m_generator.MasterEnabled &&
                      !Player.IsPlacementGhost(gameObject);
        // SetActive is only called when the state actually changes, not every frame.
        if (LoopObject.activeSelf != active)
            LoopObject.SetActive(active);
    }

    private void OnDisable()
    {
        if (LoopObject != null)
            LoopObject.SetActive(false);
    }
}
