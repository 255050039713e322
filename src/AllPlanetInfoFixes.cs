/*
 * Harmony patches that stop the AllPlanetInfo star detail hooks from running while
 * GameMain.history is null. They also save and restore universeObserveLevel around several star
 * map and detail UI methods. RememberLevel records the level before each method, and RestoreLevel
 * writes it back afterwards, even when the method throws.
 */
using System;
using DSPAllPlanetInfo;
using HarmonyLib;

namespace ModsPatch;

public static class AllPlanetInfoFixes
{
    public const string Target = "Appun.DSP.plugin.AllPlanetInfo";
    public static bool AlreadyFixed() => AccessTools.Field(typeof(InfoCreater), "startSlotNo") != null;

    [HarmonyPrefix, HarmonyPatch(typeof(Hook), nameof(Hook.UIStarDetail_Prefix))]
    private static bool NoHistoryPrefix(ref int __state, ref bool __result)
    {
        // With history present, the hook's prefix runs as usual. Otherwise it is skipped, __result
        // becomes true, and -1 is stored so the postfix check below skips too.
        if (GameMain.history != null) return true;
        __state = -1;
        __result = true;
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Hook), nameof(Hook.UIStarDetail_Postfix))]
    private static bool NoHistoryPostfix(int __state) => __state >= 0 && GameMain.history != null;

    /// <summary>
    /// VeryHigh priority places this prefix ahead of lower-priority prefixes on the same methods,
    /// so the level is read before they run. A value of -1 means there is no history.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh),
        HarmonyPatch(typeof(UIStarDetail), nameof(UIStarDetail.OnStarDataSet)),
        HarmonyPatch(typeof(UIStarDetail), nameof(UIStarDetail.RefreshDynamicProperties)),
        HarmonyPatch(typeof(UIPlanetDetail), nameof(UIPlanetDetail.OnPlanetDataSet)),
        HarmonyPatch(typeof(UIPlanetDetail), nameof(UIPlanetDetail.RefreshDynamicProperties)),
        HarmonyPatch(typeof(UIStarmap), nameof(UIStarmap.OnCursorFunction2Click)),
        HarmonyPatch(typeof(UIStarmap), nameof(UIStarmap.OnStarClick))]
    private static void RememberLevel(out int __state) =>
        __state = GameMain.history?.universeObserveLevel ?? -1;

    [HarmonyFinalizer,
        HarmonyPatch(typeof(UIStarDetail), nameof(UIStarDetail.OnStarDataSet)),
        HarmonyPatch(typeof(UIStarDetail), nameof(UIStarDetail.RefreshDynamicProperties)),
        HarmonyPatch(typeof(UIPlanetDetail), nameof(UIPlanetDetail.OnPlanetDataSet)),
        HarmonyPatch(typeof(UIPlanetDetail), nameof(UIPlanetDetail.RefreshDynamicProperties)),
        HarmonyPatch(typeof(UIStarmap), nameof(UIStarmap.OnCursorFunction2Click)),
        HarmonyPatch(typeof(UIStarmap), nameof(UIStarmap.OnStarClick))]
    private static Exception RestoreLevel(int __state, Exception __exception)
    {
        // Returning __exception unchanged lets any exception keep propagating.
        if (__state >= 0 && GameMain.history != null) GameMain.history.universeObserveLevel = __state;
        return __exception;
    }
}
