/*
 * Prefixes the MassRecipePaste add-on's Blocker: with no paste tool it reports true and skips the
 * body, otherwise the add-on's own check runs.
 */
using HarmonyLib;
using MassRecipePaste;

namespace ModsPatch
{
    public static class MassRecipePasteFixes
    {
        public const string Target = "starfi5h.plugin.MassRecipePaste";

        /// <summary>
        /// Looks for a CountSuccessfulPaste method on the add-on's Patches.
        /// </summary>
        public static bool AlreadyFixed()
        {
            return AccessTools.Method(typeof(Patches), "CountSuccessfulPaste") != null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Patches), "Blocker")]
        private static bool Blocker(ref bool __result)
        {
            if (Patches.tool != null) return true;
            __result = true;
            return false;
        }
    }
}
