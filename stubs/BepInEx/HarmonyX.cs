// Stand-in for the two HarmonyX calls (BepInEx's Harmony) that Lib.Harmony lacks; both hand on to
// Lib.Harmony, the real patch library. PatchAll(Type) also patches every target of a patch method
// that names several with [HarmonyPatch], as HarmonyX does (Lib.Harmony merges them into one).
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies every patch declared on one class; a method with several [HarmonyPatch] targets patches each.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
            {
                HarmonyPatch[] targets = method.GetCustomAttributes<HarmonyPatch>().ToArray();
                if (targets.Length < 2) continue;
                var patch = new HarmonyMethod(method);
                foreach (HarmonyPatch target in targets)
                {
                    MethodInfo original = AccessTools.Method(target.info.declaringType, target.info.methodName, target.info.argumentTypes);
                    // The one target the class processor kept is already patched.
                    Patches done = Harmony.GetPatchInfo(original);
                    if (done != null && new[] { done.Prefixes, done.Postfixes, done.Transpilers, done.Finalizers }.Any(l => l.Any(p => p.owner == harmony.Id && p.PatchMethod == method))) continue;
                    harmony.Patch(original, method.IsDefined(typeof(HarmonyPrefix)) ? patch : null, method.IsDefined(typeof(HarmonyPostfix)) ? patch : null,
                        method.IsDefined(typeof(HarmonyTranspiler)) ? patch : null, method.IsDefined(typeof(HarmonyFinalizer)) ? patch : null);
                }
            }
        }

        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
