/*
 * Tests a dome's vegetation by reading ZDOs in the zones around it instead of live objects, so the
 * results also hold for objects that are not loaded. Vegetation a dome grows carries biomegen_veg
 * = 1 and the dome's key, while the world's own keeps biomegen_veg at 0. Grow and Until wait on
 * the dome's VegSpawned flag, Finish removes the dome and waits for the originals, and
 * LocationTests uses all three.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

/// <summary>A dome's vegetation (DomeLandscape, BiomeVegetation), in the BlackForest around (400, 0).</summary>
public class LandscapeTests
{
    /// <summary>Runs frames until done answers true, for at most the given seconds.</summary>
    internal static void Until(System.Func<bool> done, float seconds = 8f)
    {
        // done is checked before each frame, so nothing runs when it is already true; at most
        // seconds / World.Frame frames run (2 s at a 0.05 s frame gives 40), and a timeout raises
        // nothing, so callers assert afterwards.
        for (int i = 0; i < seconds / World.Frame && !done(); i++) World.Frames(1);
    }

    /// <summary>Switches the dome on in a biome and waits until its landscape is grown.</summary>
    internal static void Grow(ShieldGeneratorBiomeChanger dome, Heightmap.Biome biome)
    {
        World.Activate(dome, biome, 0f);
        Until(() => dome.VegSpawned);
    }

    /// <summary>
    /// Keys each vegetation prefab by the stable hash of its name, which is the form ZDO.GetPrefab
    /// returns.
    /// </summary>
    private static Dictionary<int, Heightmap.Biome> VegetationBiomes() =>
        ZoneSystem.instance.m_vegetation.ToDictionary(v => v.m_prefab.name.GetStableHashCode(), v => v.m_biome);

    private static List<ZDO> Near(ShieldGeneratorBiomeChanger dome, float radius)
    {
        List<ZDO> found = new();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(dome.transform.position), new SimulationDistance(2, 0, true), found);
        Vector3 c = dome.transform.position;
        // Distance is measured from the dome's position on the x-z plane, so height is ignored.
        return found.FindAll(z => new Vector2(z.GetPosition().x - c.x, z.GetPosition().z - c.z).magnitude <= radius);
    }

    private static List<ZDO> Tagged(ShieldGeneratorBiomeChanger dome) =>
        Near(dome, 100f).FindAll(z => z.GetInt("biomegen_veg") == 1 && z.GetLong("biomegen_dome") == dome.DomeKey);

    /// <summary>The world's own (untagged) vegetation inside the dome's radius.</summary>
    private static List<ZDO> Native(ShieldGeneratorBiomeChanger dome)
    {
        Dictionary<int, Heightmap.Biome> vegetation = VegetationBiomes();
        // A ZDO without biomegen_veg reads 0, so every world object of a vegetation prefab counts.
        return Near(dome, dome.ConfiguredRadius).FindAll(z => vegetation.ContainsKey(z.GetPrefab()) && z.GetInt("biomegen_veg") == 0);
    }

    private static List<string> Layout(IEnumerable<ZDO> zdos) =>
        zdos.Select(z => z.GetPrefab() + "@" + Mathf.Round(z.GetPosition().x * 10f) + "," + Mathf.Round(z.GetPosition().z * 10f))
            .OrderBy(s => s).ToList();

    internal static void Finish(ShieldGeneratorBiomeChanger dome)
    {
        World.Remove(dome);
        World.Seconds(1.5f); // the originals come back
    }

    [Fact]
    public void SwitchedOnDomeReplacesTheOldVegetationInsideItsRadiusAndKeepsTouchedObjects()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(360f, 40f);
        ZDO touched = Native(dome)[0];
        // A creator marks this plant as touched, and the dome must leave it in place; the finally
        // block sets the creator back to 0.
        touched.Set(ZDOVars.s_creator, 42L);
        try
        {
            string log = World.Capture(() => Grow(dome, Heightmap.Biome.Meadows));
            Assert.Equal(new[] { touched }, Native(dome));
            Assert.Equal(0, touched.GetInt("biomegen_veg"));

            List<ZDO> grown = Tagged(dome);
            Assert.NotEmpty(grown);
            Dictionary<int, Heightmap.Biome> vegetation = VegetationBiomes();
            foreach (ZDO zdo in grown)
            {
                // Every grown object must be Meadows vegetation, lie within the radius and be
                // loaded in the scene.
                Assert.True((vegetation[zdo.GetPrefab()] & Heightmap.Biome.Meadows) != 0);
                Assert.Contains(zdo, Near(dome, dome.ConfiguredRadius));
                Assert.NotNull(ZNetScene.instance.FindInstance(zdo.m_uid));
            }
            Assert.Contains(Loc.Format("bg_msg_006", grown.Count, Heightmap.Biome.Meadows, dome.DomeCenter), log);
        }
        finally
        {
            touched.Set(ZDOVars.s_creator, 0L);
            Finish(dome);
        }
    }

    [Fact]
    public void SwitchingOffBringsBackTheOriginalsAndTheSameRevisionTheSameLayout()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(360f, 40f);
        try
        {
            List<string> originals = Layout(Native(dome));
            Grow(dome, Heightmap.Biome.Meadows);
            List<string> first = Layout(Tagged(dome));
            Assert.Empty(Native(dome));

            dome.SetEnabled(false);
            // The wait ends once the dome's objects are gone and as many originals are back as
            // before.
            Until(() => Tagged(dome).Count == 0 && Native(dome).Count == originals.Count);
            Assert.Empty(Tagged(dome));
            Assert.Equal(originals, Layout(Native(dome)));

            Grow(dome, Heightmap.Biome.Meadows);
            // Growing again at the same revision must repeat the layout exactly, while
            // RegenerateLandscape below must change it.
            Assert.Equal(first, Layout(Tagged(dome)));
            dome.RegenerateLandscape();
            // VegSpawned first drops while the landscape is rebuilt and then rises again; waiting
            // for both keeps the old layout from being read.
            Until(() => !dome.VegSpawned, 2f);
            Until(() => dome.VegSpawned);
            List<string> regenerated = Layout(Tagged(dome));
            Assert.NotEmpty(regenerated);
            Assert.NotEqual(first, regenerated);
        }
        finally
        {
            Finish(dome);
        }
    }

    [Fact]
    public void DomeWithNothingArchivedRegrowsNativeVegetationWhenSwitchedOff()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(430f, 50f);
        try
        {
            foreach (ZDO zdo in Native(dome))
            {
                GameObject live = ZNetScene.instance.FindInstance(zdo.m_uid);
                // A loaded object is destroyed through the scene, and an unloaded one through its
                // ZDO alone.
                if (live != null) ZNetScene.instance.Destroy(live);
                else ZDOMan.instance.DestroyZDO(zdo);
            }
            World.Frames(2);
            Assert.Empty(Native(dome));
            Grow(dome, Heightmap.Biome.Swamp);

            string log = World.Capture(() =>
            {
                dome.SetEnabled(false);
                Until(() => Native(dome).Count > 0 && !DomeLandscape.IsRunning(dome));
            });
            List<ZDO> regrown = Native(dome);
            Assert.NotEmpty(regrown);
            Assert.Empty(Tagged(dome));
            Dictionary<int, Heightmap.Biome> vegetation = VegetationBiomes();
            // With nothing archived, the regrown plants come from the world's BlackForest here,
            // not from the Swamp the dome showed.
            Assert.All(regrown, z => Assert.True((vegetation[z.GetPrefab()] & Heightmap.Biome.BlackForest) != 0));
            Assert.Contains(Loc.Format("bg_msg_007", regrown.Count, dome.ConfiguredRadius, dome.DomeCenter), log);
        }
        finally
        {
            Finish(dome);
        }
    }
}
