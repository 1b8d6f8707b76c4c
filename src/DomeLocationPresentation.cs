/*
 * Strips progression objects from dome-generated locations and adds dome snow and interior
 * environment handling, applied after location spawns, proxy spawns, dungeon room loads and object
 * loads. Attach may run several times on the same hierarchy. Networked objects it hides are
 * collected and destroyed by the server on the next Update. Inside a dome scope, proxy spawns skip
 * the usual delay once the prefab is loaded.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator;

[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
internal static class DomeLocationVisualSpawnPatch {
  private static void Postfix(GameObject __result) => DomeLocationPresentation.Attach(__result);
}


[HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation))]
internal static class DomeLocationVisualProxyPatch {
  private static void Postfix(LocationProxy __instance) => DomeLocationPresentation.Attach(__instance.gameObject);
}


[HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.OnRoomLoaded))]
internal static class DomeLocationVisualRoomsPatch {
  private static void Postfix(DungeonGenerator __instance) => DomeLocationPresentation.Attach(__instance.gameObject);
}


[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
internal static class DomeLocationVisualLoadPatch {
  private static void Postfix(GameObject __result) => DomeLocationPresentation.Attach(__result);
}


// Inside a dome scope, a proxy location whose prefab is already loaded spawns
// without delay.
[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.ShouldDelayProxyLocationSpawning))]
internal static class DomeLocationProxyReady {
  /// <summary>
  /// Bound once by reflection to ZoneSystem.GetLocation(int), so the prefix can look up a location
  /// by its hash.
  /// </summary>
  private static readonly System.Func<ZoneSystem, int, ZoneSystem.ZoneLocation> Find =
    AccessTools.MethodDelegate<System.Func<ZoneSystem, int, ZoneSystem.ZoneLocation>>(
      AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(int) }));
  private static bool Prefix(ZoneSystem __instance, int hash, ref bool __result) {
    if (DomeLocationContext.Current == null) {
      return true;
    }
    ZoneSystem.ZoneLocation location = Find(__instance, hash);
    // Unknown hashes and prefabs that are still loading fall through to the original check.
    if (location == null || !location.m_prefab.IsLoaded) {
      return true;
    }
    __result = false;
    return false;
  }
}


internal static class DomeLocationPresentation {
  // Deactivated networked progression objects awaiting removal by the server.
  private static readonly HashSet<GameObject> Pending = new();

  internal static void Attach(GameObject obj) {
    if (obj == null || !DomeLocationContext.Generated(obj.transform)) {
      return;
    }
    // This includes inactive children, so objects hidden by an earlier Attach are visited again;
    // because Pending is a set, they are queued only once.
    foreach (Transform transform in obj.GetComponentsInChildren<Transform>(true)) {
      // Progression objects are deactivated; networked ones are removed later.
      if (DomeLocationPolicy.IsProgressionObject(transform.name) ||
          transform.GetComponent<Vegvisir>() != null ||
          transform.GetComponent<OfferingBowl>() != null || transform.GetComponent<BossStone>() != null) {
        transform.gameObject.SetActive(false);
        if (transform.GetComponent<ZNetView>() != null) {
          Pending.Add(transform.gameObject);
        }
      }
    }
    DomeObjectSnow.Attach(obj);
    DomeInteriorEnvironment.Attach(obj);
    // Nested Location objects get the same snow and interior handling as the root.
    foreach (Location location in obj.GetComponentsInChildren<Location>(true)) {
      DomeObjectSnow.Attach(location.gameObject);
      DomeInteriorEnvironment.Attach(location.gameObject);
    }
  }

  // On the server, destroys pending objects that still carry a dome tag.
  internal static void Update() {
    if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null) {
      // Off the server nothing is destroyed, and the queue is dropped rather than kept.
      Pending.Clear();
      return;
    }
    foreach (GameObject pending in Pending) {
      ZDO zdo = pending != null ? pending.GetComponent<ZNetView>()?.GetZDO() : null;
      // Objects destroyed in the meantime, or no longer tagged, are skipped; either way the set is
      // emptied on every call.
      if (zdo != null && zdo.GetLong("biomegen_location_dome", 0L) != 0L) {
        zdo.SetOwner(ZNet.GetUID());
        ZNetScene.instance.Destroy(pending);
      }
    }
    Pending.Clear();
  }
}
