/*
 * Replaces MassRecipePaste's Blocker check: while Patches.tool is null, Blocker reports true and
 * its original body is skipped; once a tool exists, the original Blocker runs unchanged.
 */
using HarmonyLib;

namespace ModsPatch
{
    public static class MassRecipePasteFixes
    {
        public const string Target = "starfi5h.plugin.MassRecipePaste";

        public static bool AlreadyFixed()
        {
            return typeof(MassRecipePaste.Patches).GetMethod("CountSuccessfulPaste", AccessTools.all) != null;
        }

        [HarmonyPatch(typeof(MassRecipePaste.Patches), "Blocker"), HarmonyPrefix]
        static bool Blocker(ref bool __result)
        {
            if (MassRecipePaste.Patches.tool != null) return true;
            __result = true;
            return false;
        }
    }
}
