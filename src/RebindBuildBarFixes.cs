/*
 * Replaces the add-on's clear-build-bar key handling with a click test. A Harmony prefix on the
 * add-on's Update records which category button the pointer is over when the bound key goes down.
 * When the key action fires, it lets the original Update run only if the release happens over the
 * same button within MaxMove pixels.
 */
using HarmonyLib;
using RebindBuildBar;
using UnityEngine;

namespace ModsPatch
{
    /// <summary>RebindBuildBar (1.0.7): its Update acts on the "ClearBuildBar" key only when the key went
    /// down and came up over the same category button without the pointer moving more than MaxMove pixels.</summary>
    public static class RebindBuildBarFixes
    {
        public const string Target = "org.kremnev8.plugin.RebindBuildBar";
        public const float MaxMove = 8f;

        /// <summary>
        /// Shared between frames; -1 means no press is pending, and it is reset after every frame
        /// in which the key action fires.
        /// </summary>
        static int pressSlot = -1;
        static Vector3 pressAt;

        public static bool AlreadyFixed()
        {
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RebindBuildBar.Patches), "Update")]
        static bool Update()
        {
            var menu = RebindBuildBar.Patches.buildMenu;
            if (menu == null || menu.childButtons == null) return true;
            var key = CommonAPI.Systems.CustomKeyBindSystem.GetKeyBind("ClearBuildBar");
            if (key == null) return true;

            // An override binding, when set, takes precedence over the default key.
            var bind = VFInput.override_keys[key.defaultBind.id].IsNull()
                ? key.defaultBind.key : VFInput.override_keys[key.defaultBind.id];
            if (bind.GetKeyDown())
            {
                pressSlot = Hovered(menu);
                pressAt = Input.mousePosition;
            }
            if (!key.keyValue) return true;

            bool click = IsClick(pressSlot, Hovered(menu), pressAt, Input.mousePosition);
            pressSlot = -1;
            return click;
        }

        public static bool IsClick(int pressSlot, int releaseSlot, Vector3 pressAt, Vector3 releaseAt)
        {
            // Slots 0 and -1 never count. Example: a press on slot 3 at (100,100) and a release on
            // slot 3 at (105,104) give 25+16=41, within 64, so it is a click; a 9-pixel move gives
            // 81 and is not.
            return pressSlot > 0 && pressSlot == releaseSlot && (releaseAt - pressAt).sqrMagnitude <= MaxMove * MaxMove;
        }

        static int Hovered(UIBuildMenu menu)
        {
            // Only buttons 1 to 10 are tested, and never beyond the end of the array.
            for (int i = 1; i <= 10 && i < menu.childButtons.Length; i++)
            {
                var b = menu.childButtons[i];
                if (b != null && b.isPointerEnter)
                    return i;
            }
            return -1; // pointer not over a category button
        }
    }
}
