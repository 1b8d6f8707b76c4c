/*
 * Checks the plug-in's text against its language catalogs: hover text and console replies follow
 * the language saved in PlayerPrefs, a key missing from one catalog falls back to English, and
 * every key used in the source has an English entry. It also covers the explorer console command,
 * which unlocks every biome for the session, and the F9 dump both with and without a local player.
 * Tests that change the language or the local player restore them in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class ConsoleAndLanguageTests
{
    /// <summary>
    /// Returns the fixed text before a format string's first placeholder, so a formatted line can
    /// be matched without its arguments; "abc {0} m" gives "abc ", and a text with no brace comes
    /// back whole.
    /// </summary>
    private static string Head(string key) => Loc.Text(key).Split('{')[0];

    [Fact]
    public void HoverTextAndConsoleReplyFollowTheGameLanguage()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-400f, 0f);
        try
        {
            foreach (string language in Loc.Languages)
            {
                PlayerPrefs.SetString("language", language);
                var words = Loc.Catalog(language);
                // The hover text comes from whatever the player is hovering, and the assertions
                // below expect that object to be the new generator.
                string hover = Player.m_localPlayer.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverText();
                // Every piece is taken from the same language's catalog, so falling back to
                // another language fails here; a new generator shows Meadows.
                Assert.Contains("\n" + words["bg_msg_110"] + words["bg_biome_Meadows"] + "</color>" + words["bg_msg_112"], hover);
                Assert.Contains(words["bg_msg_120"], hover);
                Assert.Contains("[Console] " + words["bg_msg_001"], World.Capture(() => Terminal.RunLine("biomeGenerator")));
            }

            // A key a catalog lacks falls back to English.
            PlayerPrefs.SetString("language", "Russian");
            // First fails the test if the Russian catalog holds every English key.
            string missing = Loc.Catalog("English").Keys.First(key => !Loc.Catalog("Russian").ContainsKey(key));
            Assert.Equal(Loc.Catalog("English")[missing], Loc.Text(missing));
        }
        finally
        {
            PlayerPrefs.SetString("language", "English");
            World.Remove(dome);
        }
    }

    [Fact]
    public void EnglishCatalogHasEveryKeyTheCodeUses()
    {
        DirectoryInfo root = new(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "src", "Localization"))) root = root.Parent;
        string src = Path.Combine(root.FullName, "src");
        var keys = Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"\bbg_(?:msg_\d{3}|value_(?:true|false)|piece_name|piece_description)\b").Select(m => m.Value))
            .Concat(new[] { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" }.Select(b => "bg_biome_" + b))
            .Distinct().ToList();
        // Requiring more than 100 keys shows that the scan found the sources, since an empty list
        // would pass Assert.All.
        Assert.True(keys.Count > 100);
        Assert.All(keys, key => Assert.True(Loc.Catalog("English").ContainsKey(key), key));
    }

    [Fact]
    public void ExplorerCommandUnlocksEveryBiomeUntilZNetIsDestroyed()
    {
        World.Start();
        Player player = Player.m_localPlayer;
        // Remove reports whether AshLands was known, so the finally block adds it back only in
        // that case.
        bool knewAshlands = player.m_knownBiome.Remove(Heightmap.Biome.AshLands);
        try
        {
            Player.m_localPlayer = null;
            Assert.Contains(Loc.Text("bg_msg_002"), World.Capture(() => Terminal.RunLine("biomeGenerator explorer")));
            Player.m_localPlayer = player;
            Assert.False(BiomeDiscovery.IsAvailable(Heightmap.Biome.AshLands));
            // A bare command, a misspelt one and one with an extra word all get bg_msg_001 and
            // unlock nothing.
            foreach (string line in new[] { "biomeGenerator", "biomeGenerator explore", "biomeGenerator explorer now" })
                Assert.Contains(Loc.Text("bg_msg_001"), World.Capture(() => Terminal.RunLine(line)));
            Assert.False(BiomeDiscovery.IsAvailable(Heightmap.Biome.AshLands));

            Assert.Contains(Loc.Text("bg_msg_003"), World.Capture(() => Terminal.RunLine("biomeGenerator explorer")));
            Assert.True(BiomeDiscovery.IsAvailable(Heightmap.Biome.AshLands));

            // The game's ZNet.OnDestroy (patched) ends the session; the shared world's managers are put back at once.
            ZNet net = ZNet.instance;
            ZDOMan zdos = ZDOMan.instance;
            typeof(ZNet).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(net, null);
            ZNet.instance = net;
            ZDOMan.instance = zdos;
            Assert.False(BiomeDiscovery.IsAvailable(Heightmap.Biome.AshLands));
        }
        finally
        {
            Player.m_localPlayer = player;
            if (knewAshlands) player.AddKnownBiome(Heightmap.Biome.AshLands);
            BiomeDiscovery.ResetSession();
        }
    }

    [Fact]
    public void F9DumpsGeneratorWeatherAndGroundOrSaysThereIsNoPlayer()
    {
        ShieldGeneratorBiomeChanger dome = World.Build(-400f, 0f);
        Player player = Player.m_localPlayer;
        try
        {
            string dump = World.Capture(() => World.Press(KeyCode.F9));
            Assert.Contains(Head("bg_msg_134"), dump);
            Assert.Contains("[WeatherDump] ", dump);
            Assert.Contains(Head("bg_msg_107"), dump);
            Assert.DoesNotContain(Loc.Text("bg_msg_106"), dump);

            // With no local player, the dump gives bg_msg_106 in place of the bg_msg_107 section.
            Player.m_localPlayer = null;
            dump = World.Capture(() => World.Press(KeyCode.F9));
            Assert.Contains(Loc.Text("bg_msg_106"), dump);
            Assert.DoesNotContain(Head("bg_msg_107"), dump);
        }
        finally
        {
            Player.m_localPlayer = player;
            World.Remove(dome);
        }
    }
}
