using System;

namespace BiomeGenerator;

/// <summary>
/// Scatter helpers: a uniform point in a disk, stochastic rounding of an expected count, and a seed
/// derived deterministically from a position.
/// </summary>
internal static class LandscapeDistribution
{
    internal static (float X, float Z) Disk(Random random, float radius)
    {
        double angle = random.NextDouble() * Math.PI * 2;
        // The square root spreads points evenly by area rather than bunching them at the centre; a
        // draw of 0.25 lands at half the radius.
        double distance = Math.Sqrt(random.NextDouble()) * radius;
        return ((float)(Math.Cos(angle) * distance),
                (float)(Math.Sin(angle) * distance));
    }

    internal static int Count(Random random, double expected)
    {
        int whole = (int)Math.Floor(Math.Max(0, expected));
        // An expected value of 2.3 gives 2, plus 1 with probability 0.3. A negative expectation
        // gives 0.
        return whole + (random.NextDouble() < expected - whole ? 1 : 0);
    }

    internal static int Seed(int worldSeed, float x, float z, int biome, int revision = 0)
    {
        int value = ((worldSeed * 397 ^ (int)Math.Round(x * 10f)) * 397 ^
                     (int)Math.Round(z * 10f)) * 397 ^ biome;
        // A revision of 0 returns the same seed as the four-argument call.
        return revision == 0 ? value : value * 397 ^ revision;
    }
}
