/*
 * Drives a hovered generator only through simulated keys and reads the results back from its ZDO.
 * It then unloads the generator and checks that a fresh instance built from the same ZDO restores
 * the saved state and the hover text.
 */
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

/// <summary>The keys on a hovered generator, in the Swamp around (0, 400).</summary>
public class ControlsTests
{
    private static void PressTimes(KeyCode key, int times)
    {
        for (int i = 0; i < times; i++) World.Press(key);
    }

    [Fact]
    public void KeysOnAHoveredGeneratorChangeItsSavedStateAndItsHoverText()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(0f, 400f);
        ZDO zdo = dome.GetComponent<ZNetView>().GetZDO();
        try
        {
            float radius = dome.ConfiguredRadius;
            World.Press(KeyCode.Equals);
            Assert.Equal(radius + 5f, zdo.GetFloat("biomegen_radius"));
            World.Press(KeyCode.Minus);
            Assert.Equal(radius, zdo.GetFloat("biomegen_radius"));
            PressTimes(KeyCode.Equals, 12);
            // Twelve 5 m steps from any start reach at least 60, so an exact 60 shows the radius
            // is capped there; twelve steps down likewise show a floor of 10.
            Assert.Equal(60f, zdo.GetFloat("biomegen_radius"));
            PressTimes(KeyCode.Minus, 12); // ends small, so switching on stays quick
            Assert.Equal(10f, zdo.GetFloat("biomegen_radius"));

            World.Press(KeyCode.Backspace);
            Assert.False(zdo.GetBool("biomegen_creatures", true));

            World.Hold(KeyCode.E, 0.6f); // shorter than 0.8 s: no switch
            Assert.False(zdo.GetBool("biomegen_enabled"));
            // On a switched-off generator, Asterisk only posts bg_msg_109 on the HUD and leaves
            // the landscape revision at 0.
            string log = World.Capture(() => World.Press(KeyCode.Asterisk));
            Assert.Contains("[HUD] " + Loc.Text("bg_msg_109"), log);
            Assert.Equal(0, zdo.GetInt("biomegen_landscape_revision"));

            World.Hold(KeyCode.E, 0.9f);
            Assert.True(zdo.GetBool("biomegen_enabled"));
            World.Press(KeyCode.Asterisk);
            Assert.Equal(1, zdo.GetInt("biomegen_landscape_revision"));

            // Unloaded and loaded again: the scene makes a new instance from the same ZDO.
            Object.Destroy(dome.gameObject);
            // The destroy takes effect over these frames before the ZDO is looked up; the next
            // frame runs before the new instance is read.
            World.Frames(2);
            dome = ZNetScene.instance.FindInstance(zdo.m_uid).GetComponent<ShieldGeneratorBiomeChanger>();
            World.Frames(1);
            Assert.True(dome.MasterEnabled);
            Assert.Equal(1, dome.LandscapeRevision);
            string hover = dome.GetComponent<ShieldGenerator>().GetHoverText();
            Assert.Contains(Loc.Text("bg_msg_110") + Loc.BiomeName(Heightmap.Biome.Meadows), hover);
            Assert.Contains(Loc.Format("bg_msg_114", 10f), hover);
            Assert.Contains(Loc.Text("bg_msg_115") + Loc.Text("bg_msg_117"), hover);
            Assert.Contains(Loc.Text("bg_msg_118") + Loc.Text("bg_msg_119"), hover);

            // The player's hover still points at the destroyed object, so it is moved to the new
            // one before E is held.
            Player.m_localPlayer.m_hovering = dome.gameObject;
            World.Hold(KeyCode.E, 0.9f);
            Assert.False(zdo.GetBool("biomegen_enabled", true));
        }
        finally
        {
            World.Remove(dome);
        }
    }
}
