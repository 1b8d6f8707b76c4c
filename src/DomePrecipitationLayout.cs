/*
 * Computes spawn points, particle counts and emission rates for precipitation inside a dome of a
 * given radius.
 */
using System;

namespace BiomeGenerator;

internal static class DomePrecipitationLayout
{
    internal static (float X, float Y, float Z) Sample(Random random, float radius,
                                                       bool warm)
    {
        (float x, float z) = LandscapeDistribution.Disk(random, radius * 0.98f);
        // The sphere's height above the sampled disk point. Sampling uses 98% of the radius, so
        // top stays above zero.
        float top = (float)Math.Sqrt(Math.Max(0,
            radius * radius - x * x - z * z));
        // Lowered by 2% of the radius, capped at 0.25 m, so particles start just under the dome
        // shell. Warm precipitation instead starts at a random height below that.
        float bottom = Math.Max(0, top - Math.Min(0.25f, radius * 0.02f));
        float y = warm ? (float)random.NextDouble() * bottom : bottom;
        return (x, y, z);
    }

    internal static int Population(float radius, bool rain)
    {
        // Clamped between 80 and 3200 for rain and between 50 and 2400 otherwise. For example,
        // rain at radius 30 gives π·900·0.3 ≈ 848.
        return (int)Math.Max(rain ? 80 : 50,
            Math.Min(rain ? 3200 : 2400,
            Math.PI * radius * radius * (rain ? 0.3 : 0.18)));
    }

    internal static float Rate(float radius, bool rain)
    {
        // Scales with the fall speed per metre of radius, and the divisor never drops below 1.
        return Population(radius, rain) * (rain ? 18f : 2f)
               / Math.Max(1f, radius * 0.65f);
    }
}
