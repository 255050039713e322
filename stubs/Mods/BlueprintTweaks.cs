// Stand-in for the BlueprintTweaks add-on (not served): its plug-in and the blueprint component action
// the fix replaces.
using System;
using BepInEx;

namespace BlueprintTweaks
{
    [BepInPlugin("org.kremnev8.plugin.BlueprintTweaks", "BlueprintTweaks", "1.6.13")]
    public class BlueprintTweaksPlugin : BaseUnityPlugin { }

    public static class UIBlueprintComponentItemPatch
    {
        /// <summary>The add-on's action for a blueprint component: the inspector is refreshed on it.</summary>
        public static Action<int> GetAction(UIBlueprintInspector inspector) => itemId => inspector.Refresh(true, true, true, false);
    }
}
