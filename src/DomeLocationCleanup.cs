/*
 * On the server, removes the objects a dome spawned, holding back for players inside its interiors
 * and staying within a shared work budget per call; it is called repeatedly until it returns true.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BiomeGenerator;

internal static class DomeLocationCleanup {
  /// <summary>Destroys the dome's generated objects unless a player is inside one of its interiors; true once none remain.</summary>
  internal static bool TryClear(DomeLocationArchive data, long key, HashSet<ZDOID> queued) {
    if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) {
      return false;
    }
    // When entities are tracked but no players are present, clearing is put off to a later call.
    if (data.Entities.Count > 0 && Player.GetAllPlayers().Count == 0) {
      return false;
    }
    foreach (Player player in Player.GetAllPlayers()) {
      if (player != null && Character.InInterior(player.transform.position) && InteriorInZone(player.transform.position, data)) {
        return false;
      }
    }
    bool remaining = false;
    foreach (DomeLocationArchive.Entity entity in data.Entities) {
      ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(entity.User, entity.Id));
      // ZDOs that are missing or tagged for another dome count as already gone.
      if (zdo == null || zdo.GetLong("biomegen_location_dome", 0L) != key) {
        continue;
      }
      // Player-built or tamed objects are only untagged, never destroyed.
      if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L || zdo.GetBool(ZDOVars.s_tamed, false)) {
        zdo.Set("biomegen_location_dome", 0L);
        continue;
      }
      remaining = true;
      // queued lasts across calls, so an object is not destroyed twice while its ZDO still exists;
      // it still counts as remaining until it disappears.
      if (queued.Contains(zdo.m_uid)) {
        continue;
      }
      // When the budget runs out the call stops early, and the progress made so far is kept in
      // queued.
      if (!DomeWorkBudget.Take()) {
        return false;
      }
      queued.Add(zdo.m_uid);
      zdo.SetOwner(ZNet.GetUID());
      GameObject visible = ZNetScene.instance.FindInstance(zdo.m_uid);
      if (visible != null) {
        ZNetScene.instance.Destroy(visible);
      } else {
        ZDOMan.instance.DestroyZDO(zdo);
      }
    }
    return !remaining;
  }

  internal static bool InteriorInZone(Vector3 point, DomeLocationArchive data) {
    foreach (DomeLocationArchive.Site site in data.Sites) {
      if (!site.Interior) {
        continue;
      }
      Vector3 other = new(site.X, site.Y, site.Z);
      // Zones are compared rather than distances, so a player anywhere in the same zone as an
      // interior site blocks clearing.
      if (ZoneSystem.GetZone(point) == ZoneSystem.GetZone(other)) {
        return true;
      }
    }
    return false;
  }
}
