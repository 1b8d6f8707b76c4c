/*
 * Starts the world and plug-in and checks the startup log: two messages must appear, and the fixed
 * text of bg_msg_098 must not. It then checks the registered generator prefab (five resources,
 * ShieldGenerator and GeneratorAudio components, a localized name) and that a placed piece gets a
 * ZDO.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BiomeGenerator.Tests;

public class StartTests
{
    [Fact]
    public void PluginStartsWithEveryPatchAndBuildsThePiece()
    {
        World.Start();
        string log = World.Output.ToString();
        Assert.Contains(Loc.Text("bg_msg_097"), log);
        Assert.Contains(Loc.Text("bg_msg_104"), log);
        // With an empty argument and trimmed ends, a template such as "X: {0}" becomes "X:", which
        // any printed form of that message contains.
        Assert.DoesNotContain(Loc.Format("bg_msg_098", "").Trim(), log);

        GameObject prefab = ZNetScene.instance.GetPrefab("piece_biome_shield_generator");
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Equal(5, piece.m_resources.Length);
        Assert.NotNull(prefab.GetComponent<ShieldGenerator>());
        Assert.NotNull(prefab.GetComponent<GeneratorAudio>());
        // The piece's name token must localize to the English catalog's bg_piece_name text.
        Assert.Equal(Loc.Catalog("English")["bg_piece_name"], Localization.instance.Localize(piece.m_name));

        ShieldGeneratorBiomeChanger dome = World.Build(-40f, -20f);
        Assert.NotNull(dome.GetComponent<ZNetView>().GetZDO());
        World.Remove(dome);
    }
}
