using System;
using UnityEngine;

namespace BiomeGenerator;

/// <summary>Build-menu icon rendered from the prefab with the shield dome and
/// particle renderers hidden during the render.</summary>
internal static class GeneratorIcon
{
    /// <summary>
    /// Leaves the prefab's icon unchanged when there is no graphics device or no Piece component.
    /// </summary>
    internal static void Configure(GameObject prefab)
    {
        // Nothing can be rendered without a graphics device.
        if (prefab == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return;
        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null)
            return;
        // Hide the dome and particles while rendering, then restore their state.
        GameObject dome = prefab.GetComponent<ShieldGenerator>()?.m_shieldDome;
        bool domeWasActive = dome != null && dome.activeSelf;
        // Inactive children are included, so renderers under disabled objects are also hidden and
        // later restored.
        var particles = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true);
        // Each renderer's prior enabled flag is saved so the finally block restores exactly what
        // it found, including renderers that were already off.
        bool[] particlesWereEnabled = new bool[particles.Length];
        for (int i = 0; i < particles.Length; i++)
            particlesWereEnabled[i] = particles[i].enabled;
        try
        {
            if (dome != null)
                dome.SetActive(false);
            foreach (var renderer in particles)
                renderer.enabled = false;
            // A failed or null render is only logged and the existing icon is kept.
            var icon = Jotunn.Managers.RenderManager.Instance.Render(prefab, Jotunn.Managers.RenderManager.IsometricRotation);
            if (icon != null) piece.m_icon = icon;
            else Plugin.Log?.LogWarning(Loc.Text("bg_msg_070"));
        }
        catch (Exception ex) { Plugin.Log?.LogWarning(Loc.Text("bg_msg_071") + ex); }
        finally
        {
            if (dome != null)
                dome.SetActive(domeWasActive);
            for (int i = 0; i < particles.Length; i++)
                particles[i].enabled = particlesWereEnabled[i];
        }
    }
}
