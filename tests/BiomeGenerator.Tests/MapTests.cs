/*
 * Locates domes on the map by the colours of the vertices that the plug-in's map graphic draws.
 * The centroid of a biome's band colour gives a dome's place, and its ring colour must centre on
 * the same point. One dome is switched on as Plains and another is left off as Swamp, and both map
 * modes are checked.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class MapTests
{
    // The plug-in's band colours for Plains and Swamp, its ring for active domes and its ring for inactive ones.
    private static readonly Color Plains = new(0.8f, 0.73f, 0.45f), Swamp = new(0.44f, 0.41f, 0.28f);
    private static readonly Color ActiveRing = new(0.30f, 0.75f, 1f), InactiveRing = new(0.55f, 0.60f, 0.66f);

    [Fact]
    public void ActiveAndInactiveDomesAreDrawnOnBothMapsInTheirBiomesTint()
    {
        World.Start();
        ShieldGeneratorBiomeChanger on = World.Build(-80f, -400f), off = World.Build(80f, -400f);
        try
        {
            World.Activate(on, Heightmap.Biome.Plains, 1f);
            Player.m_localPlayer.AddKnownBiome(Heightmap.Biome.Swamp);
            off.ApplyBiome(Heightmap.Biome.Swamp);
            foreach (Minimap.MapMode mode in new[] { Minimap.MapMode.Large, Minimap.MapMode.Small })
            {
                Minimap.instance.SetMapMode(mode);
                World.Seconds(1f);
                BiomeMapGraphic graphic = mode == Minimap.MapMode.Small ? BiomeMapGraphic.SmallInstance : BiomeMapGraphic.LargeInstance;
                IReadOnlyList<UIVertex> vertices = graphic.populatedMesh.vertices;
                Vector2 active = Centre(vertices, Plains), inactive = Centre(vertices, Swamp);
                // The active dome stands west at x = -80, so its band must lie left of the
                // inactive one's.
                Assert.True(active.x < inactive.x);
                Assert.True(Vector2.Distance(active, Centre(vertices, ActiveRing)) < 0.01f);
                Assert.True(Vector2.Distance(inactive, Centre(vertices, InactiveRing)) < 0.01f);
            }
        }
        finally
        {
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            World.Remove(off);
            World.Remove(on);
        }
    }

    /// <summary>The centre of the drawn vertices of the colour; fails when none has it.</summary>
    private static Vector2 Centre(IReadOnlyList<UIVertex> vertices, Color colour)
    {
        // Converting to Color32 rounds each channel to a byte, so vertices match exactly on r, g
        // and b while alpha is ignored; 0.8 becomes 204.
        Color32 c = colour;
        List<Vector3> drawn = vertices.Where(v => v.color.r == c.r && v.color.g == c.g && v.color.b == c.b).Select(v => v.position).ToList();
        Assert.NotEmpty(drawn);
        return new Vector2(drawn.Average(p => p.x), drawn.Average(p => p.y));
    }
}
