// Stand-in for the two HarmonyX calls (BepInEx's Harmony) that Lib.Harmony lacks; both hand on to
// Lib.Harmony, the real patch library. PatchAll(Type) also does as HarmonyX does with several
// [HarmonyPatch(type, method)] on one patch method: each is a target of its own.
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies every patch declared on one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            // Lib.Harmony merges several targets of one patch method into the last one; the others are patched here.
            harmony.CreateClassProcessor(type).Patch();
            foreach (MethodInfo patch in AccessTools.GetDeclaredMethods(type))
            {
                var targets = patch.GetCustomAttributes<HarmonyPatch>(false).Where(a => a.info.declaringType != null && a.info.methodName != null).ToList();
                if (targets.Count < 2) continue;
                var fix = new HarmonyMethod(patch);
                HarmonyMethod As<T>() => patch.IsDefined(typeof(T), false) ? fix : null;
                foreach (HarmonyPatch target in targets)
                {
                    MethodInfo original = AccessTools.Method(target.info.declaringType, target.info.methodName, target.info.argumentTypes);
                    Patches info = Harmony.GetPatchInfo(original);
                    if (info == null || !info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Concat(info.Transpilers).Any(p => p.PatchMethod == patch))
                        harmony.Patch(original, As<HarmonyPrefix>(), As<HarmonyPostfix>(), As<HarmonyTranspiler>(), As<HarmonyFinalizer>());
                }
            }
        }

        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
