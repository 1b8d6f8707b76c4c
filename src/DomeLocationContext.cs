/*
 * Tracks a per-thread dome scope during which spawned network objects belong to a dome, and uses
 * Harmony patches to open that scope around location spawns, proxy spawns, dungeon room loads and
 * object loads. A scope with Capture set tags each newly created ZDO with the dome key and biome
 * and reports it; scopes opened from objects that are already tagged carry only the biome. Each
 * opening prefix saves the previous scope and a finalizer restores it, so nested calls keep the
 * outer scope and exceptions leave no scope behind. Objects that are inside a scope or carry a tag
 * have terrain edits and mist suppressed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator;

internal sealed class DomeLocationContext {
  /// <summary>
  /// ThreadStatic makes a scope opened on one thread invisible to other threads; the value is null
  /// outside any scope.
  /// </summary>
  [ThreadStatic] internal static DomeLocationContext Current;
  internal ShieldGeneratorBiomeChanger Dome;
  internal Heightmap.Biome Biome;
  internal Action<ZDOID> Capture;
  internal Action Commit;
  internal readonly List<ZNetView> Views = new();

  /// <summary>
  /// Returns true while any scope is active, or when the ZDO of the nearest parent ZNetView has a
  /// non-zero dome tag.
  /// </summary>
  internal static bool Generated(Component component) =>
    Current != null || (component.GetComponentInParent<ZNetView>()?.GetZDO()?.GetLong("biomegen_location_dome", 0L) ?? 0L) != 0L;

  internal static void Enter(Component component, out DomeLocationContext previous) {
    previous = Current;
    // An active scope is never replaced, and untagged components open none; previous is set in
    // every case so the caller's finalizer can restore it.
    if (Current != null || !Generated(component)) {
      return;
    }
    Current = new DomeLocationContext {
      Biome = (Heightmap.Biome)(component.GetComponentInParent<ZNetView>()?.GetZDO()?.GetInt("biomegen_location_biome", 0) ?? 0)
    };
  }
}


// Tags each newly created network object spawned inside a capturing dome scope
// with the dome and its biome, and reports it to the scope.
[HarmonyPatch(typeof(ZNetView), "Awake")]
internal static class DomeLocationObjectCapture {
  private static void Prefix(out bool __state) {
    // This is true only when Awake will create a fresh ZDO, rather than bind one being loaded or
    // skip setup, so loaded objects are not captured again.
    __state = ZNetView.m_initZDO == null && !ZNetView.m_forceDisableInit;
  }

  private static void Postfix(ZNetView __instance, bool __state) {
    DomeLocationContext context = DomeLocationContext.Current;
    if (!__state || context == null || context.Capture == null || !__instance.IsValid()) {
      return;
    }
    // Terrain, heightmap and player objects are kept out of the dome.
    if (__instance.GetComponent<TerrainComp>() != null || __instance.GetComponent<Heightmap>() != null ||
        __instance.GetComponent<Player>() != null) {
      return;
    }
    ZDO zdo = __instance.GetZDO();
    // An object that already carries a dome tag keeps it, so the first scope to tag an object
    // wins.
    if (zdo.GetLong("biomegen_location_dome", 0L) != 0L) {
      return;
    }
    // Dome is read here whenever Capture is set, so a capturing scope must carry both.
    zdo.Set("biomegen_location_dome", context.Dome.DomeKey);
    zdo.Set("biomegen_location_biome", (int)context.Biome);
    context.Views.Add(__instance);
    context.Capture(zdo.m_uid);
  }
}


// Objects loaded from saved dome data get a scope carrying their stored biome,
// unless a scope is already active.
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
internal static class DomeLocationReloadScope {
  private static void Prefix(ZDO zdo, out DomeLocationContext __state) {
    __state = DomeLocationContext.Current;
    if (__state == null && zdo.GetLong("biomegen_location_dome", 0L) != 0L) {
      DomeLocationContext.Current = new DomeLocationContext {
        Biome = (Heightmap.Biome)zdo.GetInt("biomegen_location_biome", 0)
      };
    }
  }

  private static void Finalizer(DomeLocationContext __state) {
    DomeLocationContext.Current = __state;
  }
}


// Loaded objects resume any pending cleanup of their dome.
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
internal static class DomeLocationRecovery {
  private static void Postfix(GameObject __result) => DomeLocations.ResumeCleanup(__result);
}


// Inside a dome scope the location prefab takes the dome's biome for the
// synchronous spawn call and gets its own biome back afterwards.
[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SpawnLocation))]
internal static class DomeLocationBiomeScope {
  private static void Prefix(ZoneSystem.ZoneLocation location, out Heightmap.Biome? __state) {
    __state = null;
    DomeLocationContext context = DomeLocationContext.Current;
    if (context == null || context.Biome == Heightmap.Biome.None) {
      return;
    }
    Location target = location.m_prefab.Asset?.GetComponent<Location>();
    if (target == null) {
      return;
    }
    __state = target.m_biome;
    // Every spawn of this location shares the prefab's Location component, so the finalizer must
    // restore the original biome even when the spawn throws.
    target.m_biome = context.Biome;
  }

  private static void Finalizer(ZoneSystem.ZoneLocation location, Heightmap.Biome? __state) {
    if (!__state.HasValue) {
      return;
    }
    Location target = location.m_prefab.Asset?.GetComponent<Location>();
    if (target != null) {
      target.m_biome = __state.Value;
    }
  }
}


// Proxy spawns and loaded dungeon rooms of dome objects run inside a dome scope.
[HarmonyPatch(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation))]
internal static class DomeLocationProxyScope {
  private static void Prefix(LocationProxy __instance, out DomeLocationContext __state) =>
    DomeLocationContext.Enter(__instance, out __state);
  private static void Finalizer(DomeLocationContext __state) => DomeLocationContext.Current = __state;
}

[HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.OnRoomLoaded))]
internal static class DomeDungeonRoomScope {
  private static void Prefix(DungeonGenerator __instance, out DomeLocationContext __state) =>
    DomeLocationContext.Enter(__instance, out __state);
  private static void Finalizer(DomeLocationContext __state) => DomeLocationContext.Current = __state;
}

// Dome-generated objects must not change the terrain.
[HarmonyPatch(typeof(TerrainModifier), "Awake")]
internal static class DomeLocationTerrainModifierGuard {
  private static void Prefix(TerrainModifier __instance) {
    if (DomeLocationContext.Generated(__instance)) {
      // Awake still runs; only the component is disabled.
      __instance.enabled = false;
    }
  }
}


[HarmonyPatch(typeof(TerrainOp), "Awake")]
internal static class DomeLocationTerrainOperationGuard {
  /// <summary>
  /// Returning false skips Awake entirely.
  /// </summary>
  private static bool Prefix(TerrainOp __instance) => !DomeLocationContext.Generated(__instance);
}


[HarmonyPatch(typeof(Mister), nameof(Mister.OnEnable))]
internal static class DomeLocationMistGuard {
  private static bool Prefix(Mister __instance) {
    if (!DomeLocationContext.Generated(__instance)) {
      return true;
    }
    __instance.enabled = false;
    return false;
  }
}


[HarmonyPatch(typeof(MistEmitter), "Update")]
internal static class DomeLocationMistEmitterGuard {
  /// <summary>
  /// The update is skipped on every frame, not only at start.
  /// </summary>
  private static bool Prefix(MistEmitter __instance) => !DomeLocationContext.Generated(__instance);
}
