/*
 * Builds per-axis particle velocities: a constant fall of 18 for rain or 2 otherwise, with random
 * sideways drift between -0.8 and 0.8 on x and z.
 */
using UnityEngine;

namespace BiomeGenerator;

internal static class DomePrecipitationVelocity
{
    internal static (ParticleSystem.MinMaxCurve X, ParticleSystem.MinMaxCurve Y,
        ParticleSystem.MinMaxCurve Z) Create(bool rain)
    {
        float speed = rain ? -18f : -2f;
        return (
            new ParticleSystem.MinMaxCurve(-0.8f, 0.8f),
            new ParticleSystem.MinMaxCurve(speed, speed),
            new ParticleSystem.MinMaxCurve(-0.8f, 0.8f));
    }
}
