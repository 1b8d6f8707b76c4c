/*
 * Collects per-frame timing for the dome systems. Each probe adds Stopwatch ticks to a category,
 * and the snow total also absorbs the discovery and render time. Frame counts frames and, once a
 * second of unscaled time has passed, turns every category into average milliseconds per frame and
 * resets the accumulators. Snapshot formats the latest averages together with the snow
 * diagnostics.
 */
using System.Diagnostics;
using UnityEngine;

namespace BiomeGenerator;

internal static class DomePerformance
{
    private static double snowTicks, weatherTicks, discoveryTicks, renderTicks;
    private static float since;
    private static int frames;
    private static long renderChecks;
    private static double visibleChecks;
    private static double fps, snowMs, weatherMs, discoveryMs, renderMs;
    private static double generationTicks, generationMs, generationPeakTicks;

    internal static void Generation(long start)
    {
        double elapsed = Stopwatch.GetTimestamp() - start;
        generationTicks += elapsed;
        // The generation peak is never reset, so it holds the longest single call of the whole
        // run.
        if (elapsed > generationPeakTicks) generationPeakTicks = elapsed;
    }

    internal static void Snow(long start)
    {
        snowTicks += Stopwatch.GetTimestamp() - start;
    }

    internal static void Discovery(long start)
    {
        double elapsed = Stopwatch.GetTimestamp() - start;
        snowTicks += elapsed; discoveryTicks += elapsed;
    }

    internal static void Weather(long start)
    {
        weatherTicks += Stopwatch.GetTimestamp() - start;
    }

    internal static void Render(long start, int checks)
    {
        double elapsed = Stopwatch.GetTimestamp() - start;
        snowTicks += elapsed; renderTicks += elapsed; renderChecks += checks;
    }

    internal static void Frame()
    {
        frames++;
        float now = Time.unscaledTime, elapsed = now - since;
        if (elapsed < 1f) return;
        // Converts ticks to ms per frame. For example, with a 10,000,000 Hz counter, 6,000,000
        // snow ticks over 60 frames gives 10 ms.
        double scale = 1000.0 / Stopwatch.Frequency / frames;
        fps = frames / elapsed;
        snowMs = snowTicks * scale;
        weatherMs = weatherTicks * scale;
        discoveryMs = discoveryTicks * scale;
        renderMs = renderTicks * scale;
        generationMs = generationTicks * scale;
        generationTicks = 0;
        discoveryTicks = renderTicks = 0;
        // Average number of render checks per frame over the window.
        visibleChecks = (double)renderChecks / frames;
        renderChecks = 0;
        frames = 0;
        snowTicks = weatherTicks = 0;
        since = now;
    }

    internal static string Snapshot()
    {
        return Loc.Format("bg_msg_060", fps, generationMs,
                    generationPeakTicks * 1000 / Stopwatch.Frequency,
                    snowMs, discoveryMs, renderMs, weatherMs,
                    visibleChecks)
                + DomeObjectSnow.Diagnostics();
    }
}
