/*
 * Covers three behaviours of the dome. Switching it on removes native vegetation and records each
 * removed object's id, prefab and position in a byte array on the dome's ZDO, and the decoder
 * refuses corrupt input with a localized message. The shield's fuel and radius follow the dome's
 * on and off state. A DeepNorth dome prints messages when its groundcover is spawned and when it
 * is cleared. Head and NativeVegetation prepare the expected values that these tests compare
 * against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class SmallPiecesTests
{
    /// <summary>
    /// Keeps the text before the first placeholder, so a template such as "A {0} B" gives "A ",
    /// which matches the message whatever value was filled in.
    /// </summary>
    private static string Head(string key) => Loc.Text(key).Split('{')[0];

    private static List<ZDO> NativeVegetation(Vector3 center, float radius)
    {
        List<ZDO> found = new();
        // Collects the objects of the sectors around the dome's zone; the filter below narrows
        // them down.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(1, 1), found);
        return found.Where(z =>
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            Vector3 p = z.GetPosition();
            // Counts as vegetation any object whose prefab carries TreeBase, MineRock5 or
            // Destructible and stands within the radius measured across the ground; objects whose
            // prefab the scene cannot find are dropped.
            return prefab != null && (prefab.GetComponent<TreeBase>() || prefab.GetComponent<MineRock5>() || prefab.GetComponent<Destructible>())
                   && new Vector2(p.x - center.x, p.z - center.z).magnitude <= radius;
        }).ToList();
    }

    [Fact]
    public void DomeArchivesTheNativeVegetationItRemoves()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-460f, 0f);
        try
        {
            ZDO state = dome.GetComponent<ZNetView>().GetZDO();
            List<ZDO> natives = NativeVegetation(dome.DomeCenter, dome.ConfiguredRadius);
            Assert.NotEmpty(natives);
            // Prefab and position are captured per id before activation, because the ZDOs no
            // longer exist afterwards.
            var removed = natives.ToDictionary(z => z.m_uid, z => (z.GetPrefab(), z.GetPosition()));

            World.Activate(dome, Heightmap.Biome.Meadows);
            List<VegetationArchive.Entry> archive = VegetationArchive.Decode(state.GetByteArray("biomegen_original_vegetation_v1"));
            // Both id lists are ordered by ID, so archive order does not matter; the equality then
            // requires that the archive holds exactly the removed objects, no more and no fewer.
            Assert.Equal(removed.Keys.OrderBy(id => id.ID), archive.Select(e => new ZDOID(e.User, e.Id)).OrderBy(id => id.ID));
            foreach (VegetationArchive.Entry e in archive)
            {
                // Each archived object must be gone from the ZDO manager and must keep the prefab
                // and position it had before removal.
                Assert.Null(ZDOMan.instance.GetZDO(new ZDOID(e.User, e.Id)));
                Assert.Equal(removed[new ZDOID(e.User, e.Id)], (e.Prefab, new Vector3(e.X, e.Y, e.Z)));
            }
        }
        finally
        {
            World.Remove(dome);
        }

        // A corrupt archive (unknown version, negative count) is refused with its text.
        foreach (int[] raw in new[] { new[] { 2, 0 }, new[] { 1, -1 } })
        {
            // Each pair becomes 8 bytes through BitConverter before packing; { 2, 0 } gives an
            // unknown version 2, and { 1, -1 } gives version 1 with a count of -1.
            byte[] bytes = DomeLocationArchive.Pack(raw.SelectMany(BitConverter.GetBytes).ToArray());
            var error = Assert.Throws<InvalidDataException>(() => VegetationArchive.Decode(bytes));
            Assert.Equal(Loc.Text("bg_msg_004"), error.Message);
        }
    }

    [Fact]
    public void ShieldCollapsesWhenOffAndKeepsFullFuelWhenOn()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-370f, -52f);
        ShieldGenerator shield = dome.GetComponent<ShieldGenerator>();
        // Traverse reaches the non-public GetFuel, m_radius and m_radiusTarget of the game's
        // ShieldGenerator.
        Traverse traverse = Traverse.Create(shield);
        float Fuel() => traverse.Method("GetFuel").GetValue<float>();
        try
        {
            // Off: during UpdateShield the fuel reads 0, so the shield aims at radius 0 and shrinks.
            traverse.Field("m_radius").SetValue(20f);
            shield.UpdateShield();
            Assert.Equal(0f, traverse.Field("m_radiusTarget").GetValue<float>());
            Assert.True(traverse.Field("m_radius").GetValue<float>() < 20f);
            // Two frames let the dome pick up the collapsed shield and report a radius of 0.
            World.Frames(2);
            Assert.Equal(0f, dome.DomeRadius);

            World.Activate(dome, Heightmap.Biome.Plains);
            // When switched on, the fuel reads the full m_maxFuel, and the radius settles on the
            // configured radius to 2 decimal places.
            Assert.Equal(shield.m_maxFuel, Fuel());
            Assert.True(dome.RadiusSettled);
            Assert.Equal(dome.ConfiguredRadius, dome.DomeRadius, 2);
        }
        finally
        {
            World.Remove(dome);
        }
    }

    [Fact]
    public void DeepNorthDomeSpawnsGroundcoverAndClearsItOnBiomeChange()
    {
        World.Start();
        // No active DeepNorth dome may remain from an earlier test; the `d &&` check skips
        // generators whose Unity objects have been destroyed.
        Assert.DoesNotContain(ShieldGeneratorBiomeChanger.All, d => d && d.DomeActive && d.SelectedBiome == Heightmap.Biome.DeepNorth);
        ShieldGeneratorBiomeChanger dome = World.Build(-370f, 52f);
        try
        {
            // Capture returns only the text printed during the action, so each message must come
            // from that activation or biome change itself.
            Assert.Contains(Head("bg_msg_014"), World.Capture(() => World.Activate(dome, Heightmap.Biome.DeepNorth)));
            // Meadows is first added to the player's known biomes, then one second is given for
            // the groundcover to be cleared.
            Assert.Contains(Head("bg_msg_017"), World.Capture(() => { Player.m_localPlayer.AddKnownBiome(Heightmap.Biome.Meadows); dome.ApplyBiome(Heightmap.Biome.Meadows); World.Seconds(1f); }));
        }
        finally
        {
            World.Remove(dome);
        }
    }
}
