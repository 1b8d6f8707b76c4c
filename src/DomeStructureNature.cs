/*
 * Clearing is all-or-nothing. One pass over the objects decides which ones the box holds. If any
 * of those is protected, the method aborts before anything is touched. Only then are the dome's
 * own objects collected in marked and destroyed in a second pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BiomeGenerator
{
    internal static class DomeStructureNature
    {
        /// <summary>
        /// Removes the dome's own natural vegetation inside the box. Returns false without removing
        /// anything when a protected object stands inside it.
        /// </summary>
        internal static bool TryClear(long key, Bounds bounds, List<ZDO> objects)
        {
            List<ZDO> marked = new List<ZDO>();

            foreach (ZDO zdo in objects) {
                // A vegetation mark of 2 is set just before destruction below, so objects already
                // being cleared are skipped.
                if (zdo == null || zdo.GetInt("biomegen_veg", 0) == 2) {
                    continue;
                }

                GameObject live = ZNetScene.instance.FindInstance(zdo.m_uid);
                Vector3 point = zdo.GetPosition();

                // Objects whose height is more than 32 units beyond the box's vertical extent are
                // ignored. Height is then moved to the box center so that Contains tests only x
                // and z.
                if (Mathf.Abs(point.y - bounds.center.y) > bounds.extents.y + 32f) {
                    continue;
                }

                point.y = bounds.center.y;

                // Ownership comes from the nature-dome key. When that is absent, it falls back to
                // the dome key, but only for vegetation marked 1. For example, a mark of 1 with a
                // dome key equal to key and no nature-dome key counts as owned.
                bool owned = zdo.GetLong("biomegen_nature_dome",
                    zdo.GetInt("biomegen_veg", 0) == 1 ? zdo.GetLong("biomegen_dome", 0L) : 0L) == key;
                bool inside = bounds.Contains(point);

                // An owned, loaded object standing outside still counts when any non-particle
                // renderer overlaps the box, such as a canopy reaching in from a trunk outside it.
                if (!inside && owned && live != null) {
                    foreach (Renderer renderer in live.GetComponentsInChildren<Renderer>(true)) {
                        if (renderer is ParticleSystemRenderer || !bounds.Intersects(renderer.bounds)) {
                            continue;
                        }

                        inside = true;
                        break;
                    }
                }

                if (!inside) {
                    continue;
                }

                // Unowned objects inside the box are checked too, so a player's build inside
                // blocks the whole clear.
                if (DomeVegetationProtection.IsProtected(zdo, live, ZNetScene.instance.GetPrefab(zdo.GetPrefab()))) {
                    return false;
                }

                if (owned) {
                    marked.Add(zdo);
                }
            }

            foreach (ZDO zdo in marked) {
                // The mark of 2 is set first so a repeated call skips these objects. Loaded
                // instances go through the scene, and unloaded ones are removed as bare ZDOs.
                zdo.SetOwner(ZNet.GetUID());
                zdo.Set("biomegen_veg", 2);
                GameObject live = ZNetScene.instance.FindInstance(zdo.m_uid);

                if (live != null) {
                    ZNetScene.instance.Destroy(live);
                } else {
                    ZDOMan.instance.DestroyZDO(zdo);
                }
            }

            return true;
        }
    }
}
