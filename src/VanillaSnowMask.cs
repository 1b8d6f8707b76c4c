/*
 * Terrain recolouring for domes, driven per heightmap. Paint walks every paint-mask vertex, lifts
 * it to ground height, and asks the dome registry for the covering biome and edge blend. It then
 * lerps the vertex colour toward a colour sampled from the world generator, caching samples per
 * chunk so unchanged vertices are not resampled. HideNativeSnowTracks runs a similar walk without
 * the cache and only touches the green channel. Both return early for distant LOD chunks and
 * chunks no live dome reaches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BiomeGenerator
{
    // Repaints a heightmap's paint mask for vertices inside a live dome, blending toward the dome biome's colours
    // across the dome's edge fade. HideNativeSnowTracks fades the mask's snow channel where a non-north dome
    // sits on north ground.
    internal static class VanillaSnowMask
    {
        /// <summary>
        /// Colour samples for one heightmap, valid only while the generator, origin, scale and mask
        /// size all still match. Ready and Biomes record which entries hold a colour and for which
        /// dome biome.
        /// </summary>
        private sealed class Samples
        {
            internal WorldGenerator Generator;
            internal Vector3 Origin;
            internal float Scale;
            internal Color[] Colors;
            internal bool[] Ready;
            internal Heightmap.Biome[] Biomes;
        }
        /// <summary>
        /// Entries stay until Forget or Clear removes them.
        /// </summary>
        private static readonly Dictionary<Heightmap, Samples> Cache = new Dictionary<Heightmap, Samples>();
        internal static void Forget(Heightmap hm) { Cache.Remove(hm); }
        internal static void Clear() { Cache.Clear(); }

        internal static void HideNativeSnowTracks(Heightmap hm)
        {
            // Casting ~0 sets every biome bit, so any live dome counts.
            if (hm == null || hm.IsDistantLod || WorldGenerator.instance == null
                || !ShieldGeneratorBiomeChanger.AnyDomeOnHeightmap(hm, (Heightmap.Biome)~0)) return;
            Texture2D mask = hm.GetPaintMask();
            if (mask == null) return;
            Color[] pix = mask.GetPixels();
            bool changed = false;
            for (int i = 0; i < pix.Length; i++)
            {
                // The flat index is split into column and row; for example, width 65 and i = 130
                // give (0, 2). Adding the ground height lets the dome's height cap be tested at
                // the surface.
                Vector3 p = hm.VertexMaskToWorld(i % mask.width, i / mask.width);
                p.y += hm.GetHeight(i % mask.width, i / mask.width);
                Heightmap.Biome biome;
                float blend;
                if (!ShieldGeneratorBiomeChanger.TryOverrideBiome(p, out biome, out blend)
                    || biome == Heightmap.Biome.DeepNorth
                    || WorldGenerator.instance.GetBiome(p.x, p.z, 0.02f, false) != Heightmap.Biome.DeepNorth) continue;
                // A blend of 0 at the rim leaves the channel as it is, while 1, three metres
                // inside, zeroes it.
                pix[i].g = Mathf.Lerp(pix[i].g, 0f, blend);
                changed = true;
            }
            if (!changed) return;
            mask.SetPixels(pix);
            mask.Apply();
        }

        internal static void Paint(Heightmap hm)
        {
            if (hm == null || hm.IsDistantLod || WorldGenerator.instance == null
                || !ShieldGeneratorBiomeChanger.AnyDomeOnHeightmap(hm, (Heightmap.Biome)~0)) return;
            Texture2D mask = hm.GetPaintMask();
            if (mask == null) return;

            Color[] pix = mask.GetPixels();
            Samples s;
            // Rebuilt whenever the chunk has moved, been rescaled or resized, or the world
            // generator instance has changed.
            if (!Cache.TryGetValue(hm, out s) || s.Generator != WorldGenerator.instance
                || s.Origin != hm.transform.position || s.Scale != hm.m_scale || s.Colors.Length != pix.Length)
            {
                s = new Samples { Generator = WorldGenerator.instance, Origin = hm.transform.position, Scale = hm.m_scale,
                    Colors = new Color[pix.Length], Ready = new bool[pix.Length], Biomes = new Heightmap.Biome[pix.Length] };
                Cache[hm] = s;
            }
            bool changed = false;

            for (int y = 0; y < mask.height; y++)
            {
                for (int x = 0; x < mask.width; x++)
                {
                    Vector3 p = hm.VertexMaskToWorld(x, y);
                    p.y += hm.GetHeight(x, y);

                    Heightmap.Biome domeBiome;
                    float blend;
                    if (!ShieldGeneratorBiomeChanger.TryOverrideBiome(p, out domeBiome, out blend)) continue;
                    // Deep North domes leave the mask alone unless snowdrifts are enabled.
                    if (domeBiome == Heightmap.Biome.DeepNorth && !BiomeSnowdrifts.Enabled) continue;

                    int i = y * mask.width + x;
                    // Resampled only when the vertex has no sample yet or a different dome biome
                    // now covers it; the out argument writes straight into the cache.
                    if (!s.Ready[i] || s.Biomes[i] != domeBiome)
                    {
                        WorldGenerator.instance.GetBiomeHeight(domeBiome, p.x, p.z, out s.Colors[i], false, true);
                        s.Ready[i] = true; s.Biomes[i] = domeBiome;
                    }
                    // Example: with blend 0.5, the result lies halfway between the existing colour
                    // and the sampled one.
                    pix[i] = Color.Lerp(pix[i], s.Colors[i], blend);
                    changed = true;
                }
            }
            if (changed) mask.SetPixels(pix);
        }
    }
}
