// Stand-in for the AllPlanetInfo add-on (not served): its plug-in and its Hook pair on the star and
// planet detail views and the starmap clicks that open them, applied in Awake as in the game; the
// pair raises the observe level for the view.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace DSPAllPlanetInfo
{
    [BepInPlugin("Appun.DSP.plugin.AllPlanetInfo", "AllPlanetInfo", "1.1.14")]
    public class DSPAllPlanetInfo : BaseUnityPlugin
    {
        void Awake()
        {
            var harmony = new Harmony("Appun.DSP.plugin.AllPlanetInfo");
            foreach (var view in new[] { (typeof(UIStarDetail), "OnStarDataSet"), (typeof(UIStarDetail), "RefreshDynamicProperties"),
                (typeof(UIPlanetDetail), "OnPlanetDataSet"), (typeof(UIPlanetDetail), "RefreshDynamicProperties"),
                (typeof(UIStarmap), "OnCursorFunction2Click"), (typeof(UIStarmap), "OnStarClick") })
                harmony.Patch(AccessTools.Method(view.Item1, view.Item2),
                    prefix: new HarmonyMethod(typeof(Hook), nameof(Hook.UIStarDetail_Prefix)),
                    postfix: new HarmonyMethod(typeof(Hook), nameof(Hook.UIStarDetail_Postfix)));
        }
    }

    public class InfoCreater { }

    public static class Hook
    {
        /// <summary>Shows every planet's details: the observe level is raised to the top for the view.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool UIStarDetail_Prefix(ref int __state)
        {
            __state = GameMain.history.universeObserveLevel;
            GameMain.history.universeObserveLevel = 4;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UIStarDetail_Postfix(int __state)
        {
            GameMain.history.universeObserveLevel = __state;
        }
    }
}
