/*
 * Blends snow into the paint mask of a heightmap for every active Deep North dome that overlaps
 * it. PaintHeightmap first scans ShieldGeneratorBiomeChanger.All. It returns before touching the
 * mask when no dome qualifies or when snow is disabled in BiomeSnowdrifts. Otherwise it copies the
 * mask's pixels once, and PaintDome blends each overlapping dome's disc into that same array in
 * list order. The array is then written back and applied once.
 */
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Client-side snow paint of the dome floor: every Deep North dome that overlaps
    /// a heightmap is painted into that heightmap's paint mask.
    /// </summary>
    internal static class BiomeSnowPaint
    {
        /// <summary>
        /// World units over which the blend weight ramps from 0 at the dome edge to 1 further
        /// inside; a pixel 1.5 units inside the edge gets weight 0.5.
        /// </summary>
        const float EdgeFade = 3f;

        /// <summary>
        /// Makes the paint message log only once per process.
        /// </summary>
        static bool s_loggedFirstPaint;

        /// <summary>Paints active Deep North domes into the heightmap's paint mask.</summary>
        public static void PaintHeightmap(Heightmap hmap)
        {
            if (hmap == null || !BiomeSnowdrifts.Enabled)
                return;
            var domes = ShieldGeneratorBiomeChanger.All;
            bool any = false;
            for (int i = 0; i < domes.Count; i++)
            {
                var d = domes[i];
                if (d != null && d.DomeActive && d.SelectedBiome == Heightmap.Biome.DeepNorth)
                {
                    any = true;
                    break;
                }
            }
            if (!any) return;

            var paintMask = hmap.GetPaintMask();
            if (paintMask == null) return;

            Vector3 hPos = hmap.transform.position;
            // Overlap is tested as axis-aligned squares. With width 64 and scale 1, radius is 32,
            // so a dome of radius 20 counts when its centre is within 52 units on both X and Z.
            float radius = hmap.m_width * hmap.m_scale * 0.5f;     // half of the hmap XZ span
            Color[] pixels = null;                                  // fetched once, written back once

            for (int di = 0; di < domes.Count; di++)
            {
                var d = domes[di];
                if (d == null || !d.DomeActive || d.SelectedBiome != Heightmap.Biome.DeepNorth)
                    continue;
                Vector3 c = d.DomeCenter;
                float r = d.DomeRadius;
                if (r < 1f) continue;
                if (Mathf.Abs(c.x - hPos.x) > radius + r || Mathf.Abs(c.z - hPos.z) > radius + r)
                    continue;                                        // dome does not overlap this heightmap

                // Pixels are fetched lazily, so a heightmap with no overlapping dome is neither
                // copied nor re-uploaded.
                if (pixels == null)
                    pixels = paintMask.GetPixels();
                PaintDome(hmap, pixels, paintMask.width, paintMask.height, c, r);
            }

            if (pixels != null)
            {
                paintMask.SetPixels(pixels);
                paintMask.Apply();
                if (!s_loggedFirstPaint)
                {
                    s_loggedFirstPaint = true;
                    Plugin.Log?.LogInfo(Loc.Text("bg_msg_023"));
                }
            }
        }

        static void PaintDome(Heightmap hmap, Color[] pixels, int w, int h,
            Vector3 c, float r)
        {
            float scale = hmap.m_scale;
            // Pixel ix sits at world X hPos.x + (ix - bound - 0.5) * scale; the four bounds below
            // invert that mapping, pad by one pixel and clamp to the mask. With width 64, scale 1
            // and hPos.x 0, bound is 32 and world X -0.5 maps back to pixel 32.
            int bound = (hmap.m_width + 1) / 2;
            Vector3 hPos = hmap.transform.position;
            float r2 = r * r;
            float invScale = 1f / scale;

            int ix0 = Mathf.Clamp(Mathf.FloorToInt((c.x - r - hPos.x) * invScale + 0.5f + bound) - 1, 0, w - 1);
            int ix1 = Mathf.Clamp(Mathf.CeilToInt((c.x + r - hPos.x) * invScale + 0.5f + bound) + 1, 0, w - 1);
            int iz0 = Mathf.Clamp(Mathf.FloorToInt((c.z - r - hPos.z) * invScale + 0.5f + bound) - 1, 0, h - 1);
            int iz1 = Mathf.Clamp(Mathf.CeilToInt((c.z + r - hPos.z) * invScale + 0.5f + bound) + 1, 0, h - 1);

            for (int iz = iz0; iz <= iz1; iz++)
            {
                float z = hPos.z + (iz - bound - 0.5f) * scale;
                float dz = z - c.z;
                for (int ix = ix0; ix <= ix1; ix++)
                {
                    float x = hPos.x + (ix - bound - 0.5f) * scale;
                    float dx = x - c.x;
                    float d2 = dx * dx + dz * dz;
                    if (d2 >= r2) continue;

                    float dist = Mathf.Sqrt(d2);
                    float wgt = Mathf.Clamp01((r - dist) / EdgeFade);
                    if (wgt <= 0f) continue;

                    // Ragged border noise (smoothed)
                    float n = Mathf.PerlinNoise(x * 0.09f, z * 0.09f);
                    // Stretches the noise 2.6 times around 0.5 and clamps it, giving sharper
                    // patches: 0.6 becomes 0.76 and 0.7 saturates to 1.
                    n = Mathf.Clamp01((n - 0.5f) * 2.6f + 0.5f);

                    // Row-major index matching the GetPixels array of width w.
                    int idx = iz * w + ix;
                    Color px = pixels[idx];
                    float val = Mathf.Lerp(0.25f, 0.48f, n);
                    // push green towards the snow value, fade the other channels out
                    px.g = Mathf.Lerp(px.g, val, wgt);
                    px.r = Mathf.Lerp(px.r, 0f, wgt);
                    px.b = Mathf.Lerp(px.b, 0f, wgt);
                    px.a = Mathf.Lerp(px.a, 0f, wgt);
                    pixels[idx] = px;
                }
            }
        }
    }
}
