/*
 * Keeps player, camera and combat input away from the game while the biome radial menu is open and
 * for a short grace period after it closes. BiomeMenuState holds the open flag and frame counters;
 * BlocksInput covers the open period plus the closing frame and the next, and BlocksCombat keeps
 * attacks blocked until attack buttons are released. The Harmony prefixes below consult these
 * properties and skip the game's input, attack, cursor and camera methods, or return neutral
 * results, while blocking applies.
 */
using HarmonyLib;
using UnityEngine;

namespace BiomeGenerator
{
    public static class BiomeMenuState
    {
        public static bool IsOpen;
        public static ShieldGeneratorBiomeChanger Dome;
        /// <summary>
        /// Starts far in the past so nothing is blocked before the first close.
        /// </summary>
        private static int ClosedFrame = -100;
        private static int ReleasedFrame = -1;
        private static bool ConsumeCombat;

        /// <summary>
        /// True while open and through the frame after MarkClosed: closing on frame 500 blocks
        /// frames 500 and 501.
        /// </summary>
        public static bool BlocksInput
        {
            get { return IsOpen || Time.frameCount <= ClosedFrame + 1; }
        }

        /// <summary>
        /// The getter changes state, so reading it drives the release tracking. Closing on frame
        /// 500 with the mouse held until frame 510 blocks through 510, records release at 511,
        /// still blocks 511 and 512, and clears on 513.
        /// </summary>
        public static bool BlocksCombat
        {
            get
            {
                if (BlocksInput)
                {
                    ConsumeCombat = true;
                    ReleasedFrame = -1;
                    return true;
                }

                if (!ConsumeCombat)
                {
                    return false;
                }

                if (Input.GetMouseButton(0) || Input.GetMouseButton(1) ||
                    ZInput.GetButton("Attack") || ZInput.GetButton("SecondaryAttack") ||
                    ZInput.GetButton("JoyAttack") || ZInput.GetButton("JoySecondaryAttack"))
                {
                    ReleasedFrame = -1;
                    return true;
                }

                if (ReleasedFrame < 0)
                {
                    ReleasedFrame = Time.frameCount;
                }

                if (Time.frameCount <= ReleasedFrame + 1)
                {
                    return true;
                }

                ConsumeCombat = false;
                return false;
            }
        }

        /// <summary>
        /// Records the closing frame and starts combat blocking so a click that closed the menu
        /// does not also attack.
        /// </summary>
        internal static void MarkClosed()
        {
            ClosedFrame = Time.frameCount;
            ConsumeCombat = true;
            ReleasedFrame = -1;
        }
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class BiomeMenuEscapeGuard
    {
        /// <summary>
        /// Escape closes the menu; the game's menu update is skipped while input is blocked, so it
        /// does not handle the same key press.
        /// </summary>
        private static bool Prefix()
        {
            if (BiomeMenuState.IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                BiomeRadialMenu.Close();
            }

            return !BiomeMenuState.BlocksInput;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class BiomeMenuPlayerInput
    {
        private static bool Prefix(ref bool __result)
        {
            if (!BiomeMenuState.BlocksInput)
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    internal static class BiomeMenuControllerInput
    {
        private static bool Prefix(ref bool __result)
        {
            if (!BiomeMenuState.BlocksInput)
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class BiomeMenuAttackInput
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || !BiomeMenuState.BlocksCombat)
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
    internal static class BiomeMenuQueuedAttackInput
    {
        /// <summary>
        /// Harmony injects the private queued-attack timers by ref; zeroing them drops attacks
        /// queued while the menu blocked combat.
        /// </summary>
        private static bool Prefix(Player __instance, ref float ___m_queuedAttackTimer,
            ref float ___m_queuedSecondAttackTimer)
        {
            if (__instance != Player.m_localPlayer || !BiomeMenuState.BlocksCombat)
            {
                return true;
            }

            ___m_queuedAttackTimer = 0f;
            ___m_queuedSecondAttackTimer = 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class BiomeMenuCursor
    {
        /// <summary>
        /// While open, the cursor is unlocked and shown and the camera's own mouse capture is
        /// skipped.
        /// </summary>
        private static bool Prefix()
        {
            if (!BiomeMenuState.IsOpen)
            {
                return true;
            }

            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class BiomeMenuCamera
    {
        /// <summary>
        /// The camera stops updating while the menu is open.
        /// </summary>
        private static bool Prefix()
        {
            return !BiomeMenuState.IsOpen;
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]
    internal static class BiomeMenuMouse
    {
        /// <summary>
        /// Mouse delta and right stick read zero while input is blocked, so view input stops even
        /// in code that reads them directly.
        /// </summary>
        private static bool Prefix(ref Vector2 __result)
        {
            if (!BiomeMenuState.BlocksInput)
            {
                return true;
            }

            __result = Vector2.zero;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetJoyRightStick")]
    internal static class BiomeMenuStick
    {
        private static bool Prefix(ref Vector2 __result)
        {
            if (!BiomeMenuState.BlocksInput)
            {
                return true;
            }

            __result = Vector2.zero;
            return false;
        }
    }
}
