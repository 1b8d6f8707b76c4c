using System;
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator;

/// <summary>Keys on a hovered generator: minus and plus change the radius,
/// backspace toggles creatures, '*' (or shift+8) regenerates the landscape.</summary>
internal static class GeneratorInteraction
{
    private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    private static readonly GeneratorUseGesture Gesture = new();
    private static ShieldGeneratorBiomeChanger Target;

    internal static void Update()
    {
        if (BiomeMenuState.BlocksInput) // action keys do not edit the open menu
        {
            Target = null;
            Gesture.Reset();
            return;
        }
        Player player = Player.m_localPlayer;
        GameObject hover = player != null ? player.GetHoverObject() : null;
        ShieldGeneratorBiomeChanger dome = hover != null ? hover.GetComponentInParent<ShieldGeneratorBiomeChanger>() : null;
        if (player == null || dome == null || !TakeInput(player) || Hud.InRadial() ||
            Vector3.Distance(player.transform.position, dome.transform.position) > 10f)
        {
            Target = null;
            Gesture.Reset();
            return;
        }
        if (Target != dome)
        {
            Target = dome;
            Gesture.Reset();
        }
        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) dome.SetRadius(dome.ConfiguredRadius - 5f);
        if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.Plus) || Input.GetKeyDown(KeyCode.KeypadPlus)) dome.SetRadius(dome.ConfiguredRadius + 5f);
        if (Input.GetKeyDown(KeyCode.Backspace)) dome.SetCreatures(!dome.SpawnCreatures);
        if (Input.GetKeyDown(KeyCode.KeypadMultiply) || Input.GetKeyDown(KeyCode.Asterisk) || shift && Input.GetKeyDown(KeyCode.Alpha8))
            dome.RegenerateLandscape();
        switch (Gesture.Step(ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"),
                             ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"), shift, Time.unscaledTime))
        {
            case GeneratorUseGesture.Action.OpenBiomeMenu:
                dome.ToggleBiomeMenu();
                break;
            case GeneratorUseGesture.Action.TogglePower:
                dome.SetEnabled(!dome.MasterEnabled);
                break;
        }
    }

    internal static int HoldProgress(ShieldGeneratorBiomeChanger dome) => Target == dome
        ? (int)(Gesture.Progress(Time.unscaledTime) * 100) : 0;
}
/// <summary>Use is read in Update so the base Interact gate cannot swallow the
/// press; all access checks precede it. A press beginning while shift is held
/// remains the menu even after shift is released.</summary>
internal sealed class GeneratorUseGesture
{
    internal enum Action { None, Refuel, OpenBiomeMenu, TogglePower }
    internal const double HoldSeconds = 0.8;
    private bool pressed, consumed;
    private double started;

    internal double Progress(double now) => pressed && !consumed
        ? Math.Min(1, (now - started) / HoldSeconds) : 0;
    internal void Reset() { pressed = consumed = false; }
    internal Action Step(bool down, bool held, bool shift, double now)
    {
        if (down)
        {
            pressed = true;
            consumed = shift;
            started = now;
            if (shift)
                return Action.OpenBiomeMenu;
        }
        if (!pressed)
            return Action.None;
        if (!held)
        {
            bool refuel = !consumed;
            Reset();
            return refuel ? Action.Refuel : Action.None;
        }
        if (!consumed && now - started >= HoldSeconds)
        {
            consumed = true;
            return Action.TogglePower;
        }
        return Action.None;
    }
}

[HarmonyPatch]
internal static class GeneratorCustomizerMenuGuard
{
    private static bool Prepare() =>
        AccessTools.TypeByName("ShieldGeneratorCustomizer.ShieldConfigMenu") != null;
    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(AccessTools.TypeByName("ShieldGeneratorCustomizer.ShieldConfigMenu"), "OpenMenu");
    private static bool Prefix(ShieldGenerator __0) =>
        __0 == null || __0.GetComponent<ShieldGeneratorBiomeChanger>() == null;
}
