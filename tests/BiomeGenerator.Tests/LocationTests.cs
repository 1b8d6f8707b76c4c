/*
 * Tests the locations a dome places, found as ZDOs whose biomegen_location_dome equals the dome's
 * key. A dome places its biome's locations when its landscape grows, replaces them when its biome
 * changes and removes them when switched off. Too small a radius, the locations offered or the
 * DomeLocations setting can each leave it with none. Each test ends with LandscapeTests.Finish.
 */
using System.Collections.Generic;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

/// <summary>A dome's locations (DomeLocations), in the BlackForest around (400, 70).</summary>
public class LocationTests
{
    private static List<ZDO> Near(ShieldGeneratorBiomeChanger dome)
    {
        List<ZDO> found = new();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(dome.transform.position), new SimulationDistance(2, 0, true), found);
        return found;
    }

    internal static List<ZDO> Placed(ShieldGeneratorBiomeChanger dome) =>
        Near(dome).FindAll(z => z.GetLong("biomegen_location_dome") == dome.DomeKey);

    /// <summary>
    /// Counts the LocationProxy ZDOs whose location field holds the stable hash of the given name.
    /// </summary>
    private static int Proxies(ShieldGeneratorBiomeChanger dome, string location) => Placed(dome).Count(z =>
        z.GetPrefab() == "LocationProxy".GetStableHashCode() && z.GetInt("location") == location.GetStableHashCode());

    private static void Regrow(ShieldGeneratorBiomeChanger dome)
    {
        // Waits for VegSpawned to drop and then rise again, so the rebuild after a change has
        // finished.
        LandscapeTests.Until(() => !dome.VegSpawned, 2f);
        LandscapeTests.Until(() => dome.VegSpawned);
    }

    [Fact]
    public void DomeGetsItsBiomesLocationWithoutProgressionObjectsUntilItsBiomeChangesOrItIsSwitchedOff()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(400f, 70f);
        try
        {
            LandscapeTests.Grow(dome, Heightmap.Biome.Meadows);
            Assert.Equal(1, Proxies(dome, "Ruin1"));
            Assert.DoesNotContain(Near(dome), z => z.GetPrefab() == "Vegvisir_Eikthyr".GetStableHashCode());
            List<ZDOID> meadows = Placed(dome).Select(z => z.m_uid).ToList();

            Player.m_localPlayer.AddKnownBiome(Heightmap.Biome.Mountain);
            dome.ApplyBiome(Heightmap.Biome.Mountain);
            Regrow(dome);
            // GetZDO returning null means each Meadows location is gone from the ZDO store, not
            // merely unloaded.
            Assert.All(meadows, id => Assert.Null(ZDOMan.instance.GetZDO(id)));
            Assert.Equal(1, Proxies(dome, "StoneTowerRuins04"));

            dome.SetEnabled(false);
            LandscapeTests.Until(() => Placed(dome).Count == 0, 3f);
            Assert.Empty(Placed(dome));
        }
        finally
        {
            LandscapeTests.Finish(dome);
        }
    }

    [Fact]
    public void SmallDomesUniqueOrDeniedLocationsAndTheSettingOffPlaceNone()
    {
        World.Start();
        List<ZoneSystem.ZoneLocation> locations = ZoneSystem.instance.m_locations;
        List<ZoneSystem.ZoneLocation> saved = new(locations);
        bool enabled = DomeLocations.Enabled.Value;
        List<GameObject> prefabs = new();
        ShieldGeneratorBiomeChanger dome = World.Build(400f, 70f);
        try
        {
            dome.SetRadius(19f); // below 20 m the budget is 0
            LandscapeTests.Grow(dome, Heightmap.Biome.Meadows);
            Assert.Empty(Placed(dome));
            // from 40 m a dome has one dungeon; a swamp dome keeps it only on a roll below 0.25
            Assert.Equal(0, DomeLocationPolicy.DungeonBudget(50f, (int)Heightmap.Biome.Swamp, 0.5));
            Assert.Equal(1, DomeLocationPolicy.DungeonBudget(50f, (int)Heightmap.Biome.Mistlands, 0.5));

            locations.Clear();
            foreach (var (name, unique) in new[] { ("Runestone_Ruin", false), ("Ruin_Unique", true) })
            {
                GameObject prefab = new(name);
                // The prefab is kept inactive, so the Location added to it does not run Awake.
                prefab.SetActive(false);
                prefab.AddComponent<Location>().m_exteriorRadius = 8f;
                prefabs.Add(prefab);
                locations.Add(new ZoneSystem.ZoneLocation
                {
                    m_prefabName = name, m_prefab = new SoftReference<GameObject>(prefab), m_biome = Heightmap.Biome.Meadows,
                    m_unique = unique, m_exteriorRadius = 8f, m_maxTerrainDelta = 3f
                });
            }
            // The two fake Meadows locations make up the whole list, so the 30 m dome can pick
            // only from them, and the test expects neither to be placed.
            dome.SetRadius(30f);
            Regrow(dome);
            Assert.Empty(Placed(dome));

            locations.Clear();
            locations.AddRange(saved);
            DomeLocations.Enabled.Value = false;
            // RegenerateLandscape makes the dome place again, this time with the setting off.
            dome.RegenerateLandscape();
            Regrow(dome);
            Assert.Empty(Placed(dome));
        }
        finally
        {
            // The game's list is shared by every test, so it is refilled from the copy taken
            // before it was cleared.
            locations.Clear();
            locations.AddRange(saved);
            DomeLocations.Enabled.Value = enabled;
            prefabs.ForEach(p => Object.Destroy(p));
            LandscapeTests.Finish(dome);
        }
    }
}
