/*
 * Keeps location prefabs, and every dungeon room prefab they can use, loaded for as long as at
 * least one owning job needs them. Ready is polled. The first call for an asset starts an async
 * load; later calls register the owner and return true only once the prefab and every collected
 * room are loaded, forcing stalled loads after two seconds. Release drops one owner and frees
 * entries left with no owners, Clear frees everything when the network manager is destroyed, and
 * Pending describes what a false Ready is still waiting on.
 */
using System.Collections.Generic;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;

namespace BiomeGenerator;

internal static class DomeLocationAssets {
  private sealed class Entry {
    internal SoftReference<GameObject> Prefab;
    internal bool Prepared;
    internal bool RequiresRooms;
    internal float Started;
    internal readonly List<SoftReference<GameObject>> Rooms = new();
    internal readonly HashSet<long> Owners = new();
    internal readonly HashSet<AssetID> Forced = new();
  }

  private static readonly Dictionary<AssetID, Entry> Entries = new();
  /// <summary>
  /// Records the frame in which a synchronous load was last forced, which limits forced loads to
  /// one per frame across all entries.
  /// </summary>
  private static int ForcedFrame = -1;

  private static void CompleteStalled(Entry entry, SoftReference<GameObject> asset) {
    // Once an entry has waited two seconds, force at most one still unloaded
    // reference per frame to load synchronously, each reference only once.
    if (asset.IsLoaded ||
        Time.realtimeSinceStartup - entry.Started < 2f ||
        ForcedFrame == Time.frameCount ||
        !entry.Forced.Add(asset.m_assetID)) {
      return;
    }
    // For example, an entry started at 10.0 s: at 12.1 s the first stalled reference reached in a
    // frame loads here, and a second one waits for a later frame.
    ForcedFrame = Time.frameCount;
    try {
      asset.Load();
    } finally {
      asset.Release();
    }
  }

  /// <summary>Loads the location and complete reachable dungeon closure without checking spawn chance or biome.</summary>
  internal static bool Ready(ZoneSystem.ZoneLocation location, long owner) {
    if (!location.m_prefab.IsValid) {
      return false;
    }
    AssetID id = location.m_prefab.m_assetID;
    if (!Entries.TryGetValue(id, out Entry entry)) {
      entry = new Entry { Prefab = location.m_prefab, Started = Time.realtimeSinceStartup };
      Entries.Add(id, entry);
      entry.Prefab.LoadAsync();
    }
    entry.Owners.Add(owner);
    if (!entry.Prefab.IsLoaded) {
      CompleteStalled(entry, entry.Prefab);
      if (!entry.Prefab.IsLoaded) {
        return false;
      }
    }
    if (!entry.Prepared) {
      GameObject root = entry.Prefab.Asset;
      if (root == null) {
        return false;
      }
      // The room list is built once per entry, and seen drops rooms offered by more than one
      // generator, so each room is loaded and later released once.
      HashSet<AssetID> seen = new();
      foreach (DungeonGenerator generator in Utils.GetEnabledComponentsInChildren<DungeonGenerator>(root)) {
        // Rooms are required only when the prefab has an enabled DungeonGenerator and a positive
        // interior radius; in that case an empty room list keeps Ready false.
        entry.RequiresRooms |= location.m_interiorRadius > 0f;
        foreach (SoftReference<GameObject> room in generator.GetAvailableRoomPrefabs()) {
          if (room.IsValid && seen.Add(room.m_assetID)) {
            room.LoadAsync();
            entry.Rooms.Add(room);
          }
        }
      }
      entry.Prepared = true;
    }
    if (entry.RequiresRooms && entry.Rooms.Count == 0) {
      return false;
    }
    foreach (SoftReference<GameObject> reference in entry.Rooms) {
      if (!reference.IsLoaded) {
        CompleteStalled(entry, reference);
        if (!reference.IsLoaded) {
          return false;
        }
      }
    }
    return true;
  }

  /// <summary>Drops only the references added by one owning job.</summary>
  internal static void Release(long owner) {
    List<AssetID> empties = new();
    foreach (KeyValuePair<AssetID, Entry> item in Entries) {
      // Emptied entries are removed after the loop because the dictionary cannot be changed while
      // it is being enumerated.
      if (item.Value.Owners.Remove(owner) && item.Value.Owners.Count <= 0) {
        Dispose(item.Value);
        empties.Add(item.Key);
      }
    }
    foreach (AssetID id in empties) {
      Entries.Remove(id);
    }
  }

  private static void Dispose(Entry entry) {
    foreach (SoftReference<GameObject> room in entry.Rooms) {
      room.Release();
    }
    entry.Prefab.Release();
  }

  internal static void Clear() {
    foreach (Entry entry in Entries.Values) {
      Dispose(entry);
    }
    Entries.Clear();
    ForcedFrame = -1;
  }

  internal static string Pending(ZoneSystem.ZoneLocation location) {
    if (!Entries.TryGetValue(location.m_prefab.m_assetID, out Entry entry)) {
      return Loc.Text("bg_msg_046");
    }
    if (!entry.Prefab.IsLoaded) {
      return Loc.Text("bg_msg_047") + location.m_prefab.Name;
    }
    if (entry.RequiresRooms && entry.Rooms.Count == 0) {
      return Loc.Text("bg_msg_048");
    }
    int count = 0;
    string first = "";
    foreach (SoftReference<GameObject> room in entry.Rooms) {
      if (!room.IsLoaded) {
        ++count;
        if (first.Length == 0) {
          first = room.Name;
        }
      }
    }
    // For example, with rooms A, B and C where B and C are still loading, the text reports the
    // count 2 followed by B.
    return Loc.Text("bg_msg_049") + count.ToString() + Loc.Text("bg_msg_050") + first;
  }
}


[HarmonyPatch(typeof(ZNet), "OnDestroy")]
internal static class DomeLocationAssetsWorldExit {
  private static void Prefix() => DomeLocationAssets.Clear();
}
