namespace BiomeGenerator;

internal static class DomeLocationPolicy {
  /// <summary>Rejects unique locations and names on the boss, trader and progression denylist.</summary>
  internal static bool Allowed(string name, bool unique) {
    // Unique locations and null or empty names are refused before any name is checked.
    if (unique || string.IsNullOrEmpty(name)) {
      return false;
    }
    string[] denied = {
      "boss", "starttemple", "eikthyr", "gdking", "bonemass", "dragonqueen", "goblinking", "fader", "vendor",
      "hildir", "haldor", "bogwitch", "sealedtower", "altar", "vegvisir", "runestone", "bossstone", "sacrific",
      "ritual", "summon", "placeofmystery", "ancientupgradestation", "devwall", "offering", "shrine"
    };
    foreach (string item in denied) {
      // Substring match that ignores case, so any prefab name that merely contains a listed word
      // is refused.
      if (name.IndexOf(item, System.StringComparison.OrdinalIgnoreCase) >= 0) {
        return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Surface site count by dome radius: 19 gives 0, 20 up to under 65 gives 1, 65 up to under 100
  /// gives 2, and 100 or more gives 3.
  /// </summary>
  internal static int SurfaceBudget(float radius) => radius < 20f ? 0 : radius < 65f ? 1 : radius < 100f ? 2 : 3;
  /// <summary>
  /// At most one dungeon, and none below radius 40. The overload with a roll can only lower this to
  /// zero.
  /// </summary>
  internal static int DungeonBudget(float radius) => radius < 40f ? 0 : 1;
  /// <summary>Swamp domes keep their dungeon budget only for rolls below 0.25.</summary>
  internal static int DungeonBudget(float radius, int biome, double roll) =>
    biome == (int)Heightmap.Biome.Swamp && roll >= 0.25 ? 0 : DungeonBudget(radius);

  /// <summary>Matches names of altars, runestones and other progression objects.</summary>
  internal static bool IsProgressionObject(string name) {
    foreach (string item in new[] { "altar", "vegvisir", "runestone", "bossstone", "boss_stone", "sacrific", "offering", "shrine", "ritual", "summon" }) {
      if (name.IndexOf(item, System.StringComparison.OrdinalIgnoreCase) >= 0) {
        return true;
      }
    }
    return false;
  }
}
