/*
 * Keeps a snapshot of dome centre, radius, biome and active state per dome key for the map
 * overlay. Sync copies these from every live ShieldGeneratorBiomeChanger at most every half
 * second; entries leave the dictionary only through Remove or Clear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Local registry of all registered dome entries, refreshed at most every 0.5s while the map
    /// is open.
    /// </summary>
    internal static class DomeRegistry
    {
        public struct Entry
        {
            public Vector3 Center;
            public float Radius;
            public Heightmap.Biome Biome;
            public bool Active;
        }

        public static readonly Dictionary<long, Entry> Domes = new Dictionary<long, Entry>();

        private static float s_nextSync;

        /// <summary>
        /// Throttled on unscaled time, so it keeps updating while game time is paused.
        /// </summary>
        public static void Sync()
        {
            if (Time.unscaledTime < s_nextSync)
            {
                return;
            }
            s_nextSync = Time.unscaledTime + 0.5f;

            List<ShieldGeneratorBiomeChanger> all = ShieldGeneratorBiomeChanger.All;
            for (int i = 0; i < all.Count; i++)
            {
                ShieldGeneratorBiomeChanger gen = all[i];
                // Null generators and key 0 are skipped; key 0 is never stored.
                if (gen == null || gen.DomeKey == 0L)
                {
                    continue;
                }
                // Entries are overwritten by key, so a moved or re-configured dome replaces its
                // old snapshot.
                Domes[gen.DomeKey] = new Entry
                {
                    Center = gen.DomeCenter,
                    Radius = gen.DomeRadius,
                    Biome = gen.SelectedBiome,
                    Active = gen.DomeActive
                };
            }
        }

        public static void Remove(long key)
        {
            if (key != 0L)
            {
                Domes.Remove(key);
            }
        }

        public static void Clear()
        {
            Domes.Clear();
        }
    }
}
