/*
 * Checks run in a fixed order and the first match decides. A creator or a Piece, ItemDrop or
 * Character component protects. Dome vegetation marks then unprotect. Next come cultivation flags,
 * then crops checked against the ground, then any Plant. The crop hash set is built lazily from
 * the scene's prefabs and rebuilt only when ZNetScene.instance changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BiomeGenerator
{
    internal static class DomeVegetationProtection
    {
        // Scene the crop index was last built from.
        private static ZNetScene Scene;

        // Anything with a creator, and any Piece, ItemDrop or Character, is never part of a dome's
        // natural vegetation. Unmarked plants are protected when they stand on cultivated ground.
        internal static bool IsProtected(ZDO zdo, GameObject live, GameObject prefab)
        {
            if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) {
                return true;
            }

            if (AlwaysProtected(prefab) || AlwaysProtected(live)) {
                return true;
            }

            // Reached only after the creator and component checks, so marked dome vegetation is
            // never protected as a crop or seedling.
            if (zdo.GetInt("biomegen_veg", 0) != 0 || zdo.GetLong("biomegen_nature_dome", 0L) != 0L) {
                return false;
            }

            bool cultivated = zdo.GetBool("biomegen_cultivated", false);
            // && binds tighter than ||. This reads as (biomegen_cultivated and plant origin v2) or
            // the plain cultivated flag.
            if (cultivated && zdo.GetBool("biomegen_plant_origin_v2", false) || zdo.GetBool("cultivated", false)) {
                return true;
            }

            EnsureCrops();
            // Objects flagged cultivated without the v2 origin, and grown crop prefabs, are
            // protected only while their position is on cultivated ground.
            if (cultivated || Crops.Contains(zdo.GetPrefab())) {
                return DomeCultivatedGround.IsCultivated(zdo.GetPosition());
            }

            // Anything left that still carries a Plant component, such as an ungrown sapling, is
            // protected.
            return IsSeedling(prefab) || IsSeedling(live);
        }

        /// <summary>
        /// Matches a prefab hash against the two guck sack names.
        /// </summary>
        internal static bool IsWildAttachment(int prefab) => prefab == Guck || prefab == SmallGuck;

        // Hashes of the grown prefabs of every plant that needs cultivated ground.
        private static void EnsureCrops()
        {
            if (Scene == ZNetScene.instance) {
                return;
            }

            // Scene is recorded before the null check, so a null scene leaves an empty set until a
            // new instance appears.
            Scene = ZNetScene.instance;
            Crops.Clear();

            if (Scene == null) {
                return;
            }

            foreach (GameObject candidate in Scene.m_prefabs) {
                Plant plant = candidate != null ? candidate.GetComponent<Plant>() : null;
                if (plant == null || !plant.m_needCultivatedGround) {
                    continue;
                }

                foreach (GameObject grown in plant.m_grownPrefabs) {
                    if (grown != null) {
                        // Names are hashed with GetStableHashCode so they match the ZDO.GetPrefab
                        // hashes tested in IsProtected.
                        Crops.Add(grown.name.GetStableHashCode());
                    }
                }
            }
        }

        private static bool AlwaysProtected(GameObject obj) =>
            obj != null && (obj.GetComponent<Piece>() != null
                || obj.GetComponent<ItemDrop>() != null
                || obj.GetComponent<Character>() != null);

        private static bool IsSeedling(GameObject obj) => obj != null && obj.GetComponent<Plant>() != null;

        private static readonly HashSet<int> Crops = new HashSet<int>();
        private static readonly int Guck = "GuckSack".GetStableHashCode();
        private static readonly int SmallGuck = "GuckSack_small".GetStableHashCode();
    }
}
