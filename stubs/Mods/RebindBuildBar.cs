// Stand-in for the RebindBuildBar add-on (not served): its plug-in, which registers its ClearBuildBar
// key with CommonAPI, and its per-frame key handling that clears the build bar.
using BepInEx;
using CommonAPI.Systems;
using UnityEngine;

namespace RebindBuildBar
{
    [BepInPlugin("org.kremnev8.plugin.RebindBuildBar", "RebindBuildBar", "1.0.7")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Registers the ClearBuildBar key, Delete unless the player rebinds it.</summary>
        void Awake() => CustomKeyBindSystem.KeyBinds["ClearBuildBar"] = new PressKeyBind { defaultBind = new BuiltinKey { id = 120, key = new CombineKey((int)KeyCode.Delete) } };
    }

    public static class Patches
    {
        public static UIBuildMenu buildMenu;

        /// <summary>On the ClearBuildBar key, empties the bar of the menu's current category.</summary>
        public static void Update()
        {
            if (buildMenu == null || !CustomKeyBindSystem.GetKeyBind("ClearBuildBar").keyValue) return;
            for (int i = 0; i < UIBuildMenu.protoIds.GetLength(1); i++) UIBuildMenu.protoIds[buildMenu.currentCategory, i] = 0;
        }
    }
}
