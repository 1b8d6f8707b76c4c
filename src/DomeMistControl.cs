/*
 * Treats every active dome whose selected biome is Mistlands as a demister. Inside tests a point
 * against those domes, and four Harmony postfixes build on it: they report demister coverage to
 * the mist code, reject ground-mist spawn points, and expire particles already inside after each
 * ParticleMist update. ClearExisting keeps one static throttle and one particle buffer for all
 * mist instances. Because of that, at most one mist is swept in each 0.1 s window.
 */
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator;

internal static class DomeMistControl
{
    /// <summary>
    /// Shared scratch buffer for GetParticles. It is grown to the largest maxParticles seen and
    /// never shrinks.
    /// </summary>
    private static ParticleSystem.Particle[] Particles = new ParticleSystem.Particle[1024];
    private static float NextClear;

    internal static bool Inside(Vector3 p, float margin = 0f)
    {
        foreach (ShieldGeneratorBiomeChanger dome in ShieldGeneratorBiomeChanger.All)
        {
            // Only live domes set to Mistlands count; every other dome is ignored here.
            if (dome == null || !dome.DomeActive || dome.SelectedBiome != Heightmap.Biome.Mistlands) continue;
            float radius = dome.DomeRadius + margin;
            // A negative margin, as DomeMistEmissionGuard passes, can shrink the radius to
            // nothing, and such a dome then matches no point.
            if (radius <= 0) continue;
            float dx = p.x - dome.DomeCenter.x;
            float dz = p.z - dome.DomeCenter.z;
            // The test is a vertical cylinder capped at the dome top, not a sphere. For example,
            // with radius 20 and centre y 30, a point 5 m off-axis at y 10 counts as inside, and
            // so does anything below the centre.
            if (dx * dx + dz * dz < radius * radius
                && p.y < dome.DomeCenter.y + radius)
                return true;
        }
        return false;
    }

    internal static void ClearExisting(ParticleMist mist)
    {
        if (Time.time < NextClear || !ShieldGeneratorBiomeChanger.HasActiveDomes) return;
        NextClear = Time.time + 0.1f;
        ParticleSystem particles = mist.GetComponent<ParticleSystem>();
        if (particles == null || particles.particleCount == 0) return;
        if (Particles.Length < particles.main.maxParticles)
            Particles = new ParticleSystem.Particle[particles.main.maxParticles];
        ParticleSystem.MainModule main = particles.main;
        // Particle positions are local to this transform unless the system simulates in world
        // space. A custom simulation space with no transform falls back to the system's own
        // transform.
        Transform owner = main.simulationSpace == ParticleSystemSimulationSpace.Custom
                          && main.customSimulationSpace != null
                          ? main.customSimulationSpace : particles.transform;
        int count = particles.GetParticles(Particles);
        bool changed = false;
        for (int i = 0; i < count; i++)
        {
            Vector3 point = main.simulationSpace == ParticleSystemSimulationSpace.World
                ? Particles[i].position
                : owner.TransformPoint(Particles[i].position);
            // Half the particle's current size is added to the radius, so a particle counts as
            // inside once its edge reaches the dome.
            bool inside = Inside(point, Particles[i].GetCurrentSize(particles) * 0.5f);
            if (!inside) continue;
            // A negative remaining lifetime makes Unity drop the particle on its next simulation
            // step.
            Particles[i].remainingLifetime = -1f;
            changed = true;
        }
        // The buffer is written back only when something was expired, so an untouched mist skips
        // SetParticles.
        if (changed) particles.SetParticles(Particles, count);
    }
}

[HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.IsInsideOtherDemister))]
internal static class DomeMistEmissionGuard
{
    private static void Postfix(Vector3 p, float radius, ref bool __result)
    {
        // The demister radius is subtracted from the dome radius. Emission is reported as covered
        // only when the whole demister circle lies inside the dome horizontally.
        if (DomeMistControl.Inside(p, -Mathf.Max(0f, radius))) __result = true;
    }
}

[HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.InsideDemister))]
internal static class DomeMistVisibilityGuard
{
    private static void Postfix(Vector3 p, ref bool __result)
    {
        if (DomeMistControl.Inside(p)) __result = true;
    }
}

[HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.Update))]
internal static class DomeMistClearPatch
{
    private static void Postfix(ParticleMist __instance)
    {
        DomeMistControl.ClearExisting(__instance);
    }
}

[HarmonyPatch(typeof(MistEmitter), nameof(MistEmitter.GetRandomPoint))]
internal static class DomeGroundMistGuard
{
    private static void Postfix(Vector3 p, ref bool __result)
    {
        // This only turns an accepted point into a rejection and never accepts a point the game
        // refused.
        if (__result && DomeMistControl.Inside(p)) __result = false;
    }
}
