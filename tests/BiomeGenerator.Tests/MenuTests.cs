/*
 * Drives the biome radial menu with simulated keys and mouse clicks and reads the result from the
 * generator's saved biome. The first test covers opening the menu, blocking player input, refusing
 * a biome the player has not found, applying one that is found and the explorer override. The
 * second covers closing with Escape or a right click, and the attack that is swallowed afterwards.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

/// <summary>The biome menu (Shift+E on a generator), in the Swamp around (0, 400).</summary>
public class MenuTests
{
    // Sectors clockwise from the top, as BiomeRadialMenu lays them out.
    private const int Swamp = 2, AshLands = 6;

    /// <summary>
    /// TakeInput is not public, so it is called by reflection; false means the player's own
    /// controls are blocked.
    /// </summary>
    private static bool TakesInput() =>
        (bool)AccessTools.Method(typeof(Player), "TakeInput").Invoke(Player.m_localPlayer, null);

    /// <summary>
    /// Gives -1 when the generator has never saved a biome.
    /// </summary>
    private static int SavedBiome(ShieldGeneratorBiomeChanger dome) =>
        dome.GetComponent<ZNetView>().GetZDO().GetInt("biomegen_biome", -1);

    /// <summary>Points the mouse at a sector of the menu and clicks the button.</summary>
    private static void ClickSector(int sector, int button)
    {
        // Sector 0 points straight up and each later one is 45° further clockwise: sector 2 gives
        // 0°, 150 px right of centre, and sector 6 gives -180°, 150 px left.
        float angle = (90f - sector * 45f) * Mathf.Deg2Rad;
        Input.mousePosition = new Vector3(Screen.width * 0.5f + Mathf.Cos(angle) * 150f,
                                          Screen.height * 0.5f + Mathf.Sin(angle) * 150f, 0f);
        World.Frames(1);
        World.Click(button);
    }

    [Fact]
    public void ShiftUseOpensTheMenuAndAClickAppliesAnAvailableBiomeOnly()
    {
        World.Start();
        // The known biomes are copied and cleared, so only what the player learns during the test
        // counts; the finally block restores them.
        var known = new HashSet<Heightmap.Biome>(Player.m_localPlayer.m_knownBiome);
        Player.m_localPlayer.m_knownBiome.Clear();
        ShieldGeneratorBiomeChanger dome = World.Build(0f, 400f); // the player learns the Swamp he stands in
        try
        {
            int attacks = Player.m_localPlayer.m_attackCount;
            World.Press(KeyCode.LeftShift, KeyCode.E);
            Assert.True(BiomeRadialMenu.IsOpen);
            Assert.False(TakesInput());
            Assert.Equal("", dome.GetComponent<ShieldGenerator>().GetHoverText());

            int before = SavedBiome(dome);
            string log = World.Capture(() => ClickSector(AshLands, 0));
            Assert.Contains("[HUD] " + Loc.Text("bg_msg_005"), log);
            // AshLands is not known, so the click posts bg_msg_005 and leaves the saved biome as
            // it was.
            Assert.Equal(before, SavedBiome(dome));

            World.Press(KeyCode.LeftShift, KeyCode.E);
            ClickSector(Swamp, 0);
            Assert.Equal((int)Heightmap.Biome.Swamp, SavedBiome(dome));
            Assert.False(BiomeRadialMenu.IsOpen);
            // The click that picks a sector does not also make the player attack.
            Assert.Equal(attacks, Player.m_localPlayer.m_attackCount);

            // Last: explorer mode stays on until ZNet is destroyed, which would end the shared world.
            Terminal.RunLine("biomeGenerator explorer");
            World.Press(KeyCode.LeftShift, KeyCode.E);
            ClickSector(AshLands, 0);
            Assert.Equal((int)Heightmap.Biome.AshLands, SavedBiome(dome));
        }
        finally
        {
            // Explorer mode is cleared so it does not carry over into later tests.
            BiomeDiscovery.ResetSession();
            if (BiomeRadialMenu.IsOpen) BiomeRadialMenu.Close();
            World.Remove(dome);
            Player.m_localPlayer.m_knownBiome.UnionWith(known);
        }
    }

    [Fact]
    public void EscapeAndRightClickCloseWithoutChangeAndSwallowTheNextAttack()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(0f, 400f);
        try
        {
            int before = SavedBiome(dome);
            World.Press(KeyCode.LeftShift, KeyCode.E);
            World.Press(KeyCode.Escape);
            Assert.False(BiomeRadialMenu.IsOpen);
            Assert.False(Menu.IsVisible()); // the Escape does not also open the game menu

            World.Press(KeyCode.LeftShift, KeyCode.E);
            Assert.True(BiomeRadialMenu.IsOpen);
            ClickSector(Swamp, 1);
            Assert.False(BiomeRadialMenu.IsOpen);
            Assert.Equal(before, SavedBiome(dome));

            int attacks = Player.m_localPlayer.m_attackCount;
            // The first left click after a right-click close is swallowed; after three frames the
            // next click attacks as usual.
            World.Click(0);
            Assert.Equal(attacks, Player.m_localPlayer.m_attackCount);
            World.Frames(3);
            World.Click(0);
            Assert.Equal(attacks + 1, Player.m_localPlayer.m_attackCount);
        }
        finally
        {
            if (BiomeRadialMenu.IsOpen) BiomeRadialMenu.Close();
            if (Menu.IsVisible()) World.Press(KeyCode.Escape);
            World.Remove(dome);
        }
    }
}
