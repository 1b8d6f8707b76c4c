// The example host: does the part of BepInEx and Valheim that the plug-in needs, on the stand-ins in stubs/.
// It loads the plug-in, starts the stand-in world, runs frames, and reads one directive a line from standard
// input as the player's keyboard, mouse and F5 console (type "help" for the list).
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Every simulated frame advances the clock by this much; hold and wait turn seconds into
    /// frames with it, so wait 0.5 runs CeilToInt(0.5 / (1/30)) = 15 frames, and any fraction of a
    /// frame rounds up to a whole one.
    /// </summary>
    private const float FrameSeconds = 1f / 30f;
    /// <summary>
    /// Prefab name that the build directive places at the given X and Z, with Y set to 0.
    /// </summary>
    private const string GeneratorPrefab = "piece_biome_shield_generator";

    private static void Main()
    {
        // The plug-in component is added to a live, active object, so its Awake and OnEnable run
        // inside AddComponent, while Start waits for the first frame.
        GameObject loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<BiomeGenerator.Plugin>();
        Game.StartWorld();
        // Five frames before any input let Start and the first Updates of the plug-in and the
        // world run.
        Frames(5);
        Console.WriteLine("Ready. Type help for the directives.");
        string line;
        // Reading stops at end of input or at a line that trims to quit, and both ways still reach
        // the teardown below.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed, so a
            // commented script can be piped in.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // A failing directive only prints its message, and the loop goes on with the next
            // line; causes include a missing argument, a number that does not parse or an unknown
            // key name.
            try { Run(line); }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
        }
        // The plug-in's object is destroyed before Game.Shutdown, so its teardown runs while the
        // world still exists.
        UnityEngine.Object.Destroy(loader);
        Game.Shutdown();
    }

    private static void Run(string line)
    {
        // Main never passes a blank line, so words[0] exists; rest keeps the text after the first
        // word with its inner spaces, so console spawn Troll 3 gives rest = spawn Troll 3.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(words[0].Length).Trim();
        switch (words[0].ToLowerInvariant())
        {
            case "help":
                Console.WriteLine("build X Z | stand X Z | press KEY | hold KEY SECONDS | mouse X Y | click [left|right]\n" +
                                  "wait SECONDS | console LINE | biome X Z | hover | language NAME | quit\n" +
                                  "KEY is a Unity KeyCode name (E, Minus, Equals, Backspace, Asterisk, Escape, F9), Shift+ before it holds shift.");
                break;
            case "build":
                GameObject built = Game.PlacePiece(GeneratorPrefab, new Vector3(Number(words[1]), 0f, Number(words[2])));
                if (built != null) Console.WriteLine("Built " + GeneratorPrefab + " at " + built.transform.position);
                Frames(2);
                break;
            case "stand":
                Game.MovePlayer(Number(words[1]), Number(words[2]));
                Vector3 position = Player.m_localPlayer.transform.position;
                // The nearest generator within 10 units becomes the hover target, acting as the
                // crosshair; standing 6 and 8 away at equal height gives a distance of exactly 10,
                // which is not below 10, so nothing is hovered.
                BiomeGenerator.ShieldGeneratorBiomeChanger nearest = BiomeGenerator.ShieldGeneratorBiomeChanger.All
                    .OrderBy(g => Vector3.Distance(g.transform.position, position)).FirstOrDefault();
                Player.m_localPlayer.m_hovering = nearest != null && Vector3.Distance(nearest.transform.position, position) < 10f
                    ? nearest.gameObject : null;
                Console.WriteLine("Standing at " + position + (Player.m_localPlayer.m_hovering != null ? ", looking at the generator" : ", looking at nothing"));
                Frames(1);
                break;
            case "press":
                // Down and up are split by a frame each because input is only taken between
                // frames: the plug-in sees GetKeyDown in the first frame and GetKeyUp in the
                // second.
                Keys(words[1], true);
                Frames(1);
                Keys(words[1], false);
                Frames(1);
                break;
            case "hold":
                Keys(words[1], true);
                // Seconds become whole frames as in wait, then a final frame delivers the release.
                Frames(Mathf.CeilToInt(Number(words[2]) / FrameSeconds));
                Keys(words[1], false);
                Frames(1);
                break;
            case "mouse":
                // The frame after the move lets the mouse delta for Mouse X and Mouse Y be
                // computed from the new position.
                Input.mousePosition = new Vector3(Number(words[1]), Number(words[2]), 0f);
                Frames(1);
                break;
            case "click":
                // Only the word right picks button 1; no word, or any other word, clicks button 0.
                int button = words.Length > 1 && words[1] == "right" ? 1 : 0;
                Input.SetMouseButton(button, true);
                Frames(1);
                Input.SetMouseButton(button, false);
                Frames(1);
                break;
            case "wait":
                Frames(Mathf.CeilToInt(Number(words[1]) / FrameSeconds));
                break;
            case "console":
                Terminal.RunLine(rest);
                Frames(1);
                break;
            case "biome":
                float x = Number(words[1]), z = Number(words[2]);
                Console.WriteLine("Biome at " + x + " " + z + ": " + WorldGenerator.instance.GetBiome(new Vector3(x, 0f, z)));
                break;
            case "hover":
                GameObject hover = Player.m_localPlayer.GetHoverObject();
                // The search walks up the parents, so hovering over a child object still finds the
                // Hoverable above it.
                Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
                Console.WriteLine(hoverable != null ? hoverable.GetHoverText() : "(nothing hovered)");
                break;
            case "language":
                // The choice is only stored under the language key; it shows wherever that
                // preference is read next.
                PlayerPrefs.SetString("language", rest);
                Console.WriteLine("Language: " + rest);
                break;
            default:
                Console.WriteLine("Unknown directive: " + words[0] + " (type help)");
                break;
        }
    }

    /// <summary>
    /// A chord like Shift+Minus sets every part together; Shift maps to LeftShift and other names
    /// parse case-insensitively, so an unknown name throws and Main prints the error.
    /// </summary>
    private static void Keys(string chord, bool down)
    {
        foreach (string key in chord.Split('+'))
            Input.SetKey(key.Equals("Shift", StringComparison.OrdinalIgnoreCase)
                ? KeyCode.LeftShift : Enum.Parse<KeyCode>(key, true), down);
    }

    /// <summary>
    /// Invariant culture makes 1.5 parse the same on any system locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static void Frames(int count)
    {
        // Time only moves inside directives, in whole frames of FrameSeconds each.
        for (int i = 0; i < count; i++) Engine.RunFrame(FrameSeconds);
    }
}
