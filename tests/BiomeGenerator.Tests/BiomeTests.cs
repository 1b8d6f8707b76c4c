/*
 * Checks what switched-on domes do to the ground around them, through the game's own Heightmap and
 * WorldGenerator lookups rather than through the domes' state. Each test builds its domes with
 * World.Build, switches them on with World.Activate and removes them in a finally block, so later
 * tests see the plain world again. The first test covers two overlapping domes and the colour fade
 * at a dome's rim. The second covers Ashlands lava and ground height inside and outside a dome.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class BiomeTests
{
    [Fact]
    public void ActiveDomesGiveTheNearestDomesBiomeAndBlendTheGroundColourAtTheEdge()
    {
        World.Start();
        ShieldGeneratorBiomeChanger east = World.Build(20f, -400f), west = World.Build(-20f, -400f);
        try
        {
            World.Activate(east, Heightmap.Biome.Plains, 0f);
            World.Activate(west, Heightmap.Biome.Meadows);
            // Both domes sit on the line z = -400, 40 m apart, so x = -5 is 15 m from the west
            // centre and 25 m from the east one, and x = 5 is the reverse.
            AssertBiome(Heightmap.Biome.Meadows, -5f);   // inside both, nearer the west dome
            AssertBiome(Heightmap.Biome.Plains, 5f);     // inside both, nearer the east dome
            AssertBiome(Heightmap.Biome.Mistlands, -70f); // outside: the world's biome

            // Mistlands ground is coloured (0,0,1,1), Meadows (0,0,0,0); the fade is 3 m wide inside the edge.
            Heightmap hm = Heightmap.FindHeightmap(new Vector3(-45f, 0f, -400f));
            Mesh mesh = hm.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] vertices = mesh.vertices;
            Color32[] colours = mesh.colors32;
            int inside = 0, edge = 0, outside = 0;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 p = hm.transform.position + vertices[i];
                // This is the distance past the west dome's rim on the ground plane: negative
                // inside and positive outside, so -2 means 2 m inside the rim.
                float beyond = new Vector2(p.x - west.DomeCenter.x, p.z - west.DomeCenter.z).magnitude - west.DomeRadius;
                // The 0.4 m gaps around -3 and 0 leave out vertices lying on a band boundary,
                // where rounding could put the colour on either side.
                if (beyond < -3.2f) { Assert.Equal(0, colours[i].b); inside++; }
                else if (beyond > -2.8f && beyond < -0.2f) { Assert.InRange(colours[i].b, (byte)1, (byte)254); edge++; }
                else if (beyond > 0.2f) { Assert.Equal(255, colours[i].b); outside++; }
            }
            // Each band must be hit at least once, or the loop could pass without testing
            // anything.
            Assert.True(inside > 0 && edge > 0 && outside > 0);
        }
        finally
        {
            World.Remove(west);
            World.Remove(east);
        }
    }

    [Fact]
    public void DomesHaveNoLavaAndAshlandsDomesRaiseTheGround()
    {
        World.Start();
        ShieldGeneratorBiomeChanger dome = World.Build(-400f, -1200f);
        try
        {
            World.Activate(dome, Heightmap.Biome.AshLands);
            // The inside point may lie anywhere up to 1 m short of the rim; the outside point lies
            // between 1 m past the rim and 90 m from the centre.
            Vector3 inside = LavaPoint(dome, 0f, dome.DomeRadius - 1f), outside = LavaPoint(dome, dome.DomeRadius + 1f, 90f);
            Heightmap hmInside = Heightmap.FindHeightmap(inside), hmOutside = Heightmap.FindHeightmap(outside);
            Assert.False(hmInside.IsLava(inside));
            Assert.Equal(0f, hmInside.GetLava(inside));
            Assert.Equal(0.1f, hmInside.GetHeightOffset(inside));
            Assert.True(hmOutside.IsLava(outside));
            Assert.Equal(0f, hmOutside.GetHeightOffset(outside));
        }
        finally
        {
            World.Remove(dome);
        }
    }

    /// <summary>
    /// The heightmap, the world generator's point lookup and its sector lookup must all report the
    /// same biome, so a dome is seen by every path.
    /// </summary>
    private static void AssertBiome(Heightmap.Biome expected, float x)
    {
        Vector3 p = new(x, 0f, -400f);
        Assert.Equal(expected, Heightmap.FindHeightmap(p).GetBiome(p));
        Assert.Equal(expected, WorldGenerator.instance.GetBiome(p));
        Assert.Equal(expected, WorldGenerator.instance.GetBiomeSector(p).m_biome);
    }

    /// <summary>A ground point at the given distances from the dome's centre whose paint mask holds lava.</summary>
    private static Vector3 LavaPoint(ShieldGeneratorBiomeChanger dome, float from, float to)
    {
        // Scans a 2 m grid over the square of half-width to around the centre, x outer and z
        // inner, and returns the first point in the ring that passes the check; points without a
        // heightmap are skipped.
        for (float x = -to; x <= to; x += 2f)
        {
            for (float z = -to; z <= to; z += 2f)
            {
                Vector3 p = dome.DomeCenter + new Vector3(x, 0f, z);
                float distance = new Vector2(x, z).magnitude;
                Heightmap hm = Heightmap.FindHeightmap(p);
                if (distance >= from && distance <= to && hm != null && hm.GetPaintMask(p).a > 0.7f) return p;
            }
        }
        // When no grid point qualifies, the test fails here instead of asserting against ground
        // that is not lava.
        throw new Xunit.Sdk.XunitException("No lava between " + from + " and " + to + " m");
    }
}
