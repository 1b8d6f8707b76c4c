// Starts the stand-in world and the plug-in once, as examples/Host does, and drives them by frames and input.
using System;
using System.IO;
using BiomeGenerator;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BiomeGenerator.Tests;

/// <summary>
/// All tests share one static world and plug-in, which is why test parallelization is disabled.
/// </summary>
internal static class World
{
    internal const float Frame = 1f / 30f;
    internal static readonly StringWriter Output = new();
    internal static GameObject Loader;

    /// <summary>Loads the plug-in as BepInEx does and starts the world, once for all tests.</summary>
    internal static void Start()
    {
        // Loader is only set here, so a second call does nothing.
        if (Loader != null) return;
        // Redirected before the plug-in loads, so its start-up messages land in Output.
        Console.SetOut(Output);
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent<Plugin>();
        Game.StartWorld();
        Frames(5);
    }

    internal static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.RunFrame(Frame);
    }

    /// <summary>
    /// Rounds up to whole frames so at least the given time passes; 8 s is about 240 frames.
    /// </summary>
    internal static void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds / Frame));

    /// <summary>Presses the keys together for one frame, then releases them.</summary>
    internal static void Press(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) Input.SetKey(key, true);
        Frames(1);
        foreach (KeyCode key in keys) Input.SetKey(key, false);
        // The release frame lets a following press register as a new key down.
        Frames(1);
    }

    internal static void Hold(KeyCode key, float seconds)
    {
        Input.SetKey(key, true);
        Seconds(seconds);
        Input.SetKey(key, false);
        Frames(1);
    }

    internal static void Click(int button)
    {
        Input.SetMouseButton(button, true);
        Frames(1);
        Input.SetMouseButton(button, false);
        Frames(1);
    }

    /// <summary>What the plug-in, the HUD and the console printed while the action ran.</summary>
    internal static string Capture(Action action)
    {
        // Output is never cleared, so only text written after this mark is returned.
        int start = Output.GetStringBuilder().Length;
        action();
        return Output.ToString().Substring(start);
    }

    /// <summary>Builds a biome generator at x, z as the Hammer does, and stands the player beside it, looking at it.</summary>
    internal static ShieldGeneratorBiomeChanger Build(float x, float z)
    {
        Start();
        GameObject piece = Game.PlacePiece("piece_biome_shield_generator", new Vector3(x, 0f, z));
        // Stands 3 m along x from the piece, hovering it.
        Stand(x + 3f, z, piece);
        return piece.GetComponent<ShieldGeneratorBiomeChanger>();
    }

    internal static void Stand(float x, float z, GameObject hover = null)
    {
        Game.MovePlayer(x, z);
        // Without a hover argument this clears whatever was hovered before.
        Player.m_localPlayer.m_hovering = hover;
        Frames(2);
    }

    /// <summary>Switches the dome on in a biome the player has discovered, and waits until its landscape is built.</summary>
    internal static void Activate(ShieldGeneratorBiomeChanger dome, Heightmap.Biome biome, float seconds = 8f)
    {
        dome.SetEnabled(true);
        Player.m_localPlayer.AddKnownBiome(biome);
        dome.ApplyBiome(biome);
        Seconds(seconds);
    }

    /// <summary>Removes a generator as the game does when it is torn down.</summary>
    internal static void Remove(ShieldGeneratorBiomeChanger dome)
    {
        if (dome != null) ZNetScene.instance.Destroy(dome.gameObject);
        // One second lets the removal settle before the next test.
        Seconds(1f);
    }
}
