using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace BiomeGenerator
{
    /// <summary>
    /// Session-scoped biome access state: the ShieldGenerator only offers biomes whose
    /// sector the local player already knows. The explorer flag is session-only and not persisted.
    /// </summary>
    internal static class BiomeDiscovery
    {
        /// <summary>When enabled, every biome is selectable regardless of discovery (the
        /// <c>biomeGenerator explorer</c> command). Wiped with the session via
        /// <see cref="ResetSession"/>.</summary>
        internal static bool Explorer { get; private set; }

        /// <summary>
        /// True when the given biome is available as a transition target for the
        /// local player: the biome is selectable and either Explorer mode is on or the
        /// player knows its sector.
        /// </summary>
        internal static bool IsAvailable(Heightmap.Biome biome)
        {
            // Only these eight biomes can ever be offered. Every other value, including combined
            // flags, is never available.
            switch (biome)
            {
                case Heightmap.Biome.Meadows:
                case Heightmap.Biome.BlackForest:
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.Plains:
                case Heightmap.Biome.Swamp:
                case Heightmap.Biome.DeepNorth:
                case Heightmap.Biome.Mistlands:
                case Heightmap.Biome.AshLands:
                    // With no local player, nothing is available, even in Explorer mode.
                    return Player.m_localPlayer != null &&
                           (Explorer || Player.m_localPlayer.IsBiomeKnown(ShieldGeneratorBiomeChanger.GetSectorFor(biome)));
                default:
                    return false;
            }
        }

        /// <summary>
        /// Registers the biomeGenerator console command. Its only recognised argument is
        /// "explorer", with the last function supplying it for tab completion.
        /// </summary>
        internal static void RegisterCommand()
        {
            new Terminal.ConsoleCommand("biomeGenerator",
                Loc.Text("bg_msg_000"),
                (Terminal.ConsoleEventArgs args) =>
                {
                    // args[0] is the command word itself, so Length == 2 means exactly one
                    // argument. That argument is matched case-insensitively.
                    if (args.Length == 2 && string.Equals(args[1], "explorer", StringComparison.OrdinalIgnoreCase))
                    {
                        // Explorer cannot be turned on without a local player.
                        if (Player.m_localPlayer == null)
                        {
                            args.Context.AddString(Loc.Text("bg_msg_002"));
                            return;
                        }
                        // Session-only: wiped on disconnect/logoff via ResetSession.
                        Explorer = true;
                        args.Context.AddString(Loc.Text("bg_msg_003"));
                        return;
                    }

                    // Any other argument count or word prints the usage text.
                    args.Context.AddString(Loc.Text("bg_msg_001"));
                },
                false, false, false, false, false, false,
                () => new List<string> { "explorer" },
                false, false, false);
        }

        /// <summary>Wipes per-session flags on disconnect/logoff.</summary>
        internal static void ResetSession()
        {
            Explorer = false;
        }
    }

    /// <summary>
    /// Runs as a prefix on ZNet teardown so Explorer never carries over into the next world or
    /// server joined in the same game run.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class BiomeDiscoverySessionEnd
    {
        private static void Prefix() => BiomeDiscovery.ResetSession();
    }
}
