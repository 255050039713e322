/*
 * Helpers that make transpilers fail loudly: Require throws when an expected pattern is missing,
 * which Module.Apply turns into a rollback of the module.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ModsPatch
{
    // Checks a transpiler did its job, so an unrecognised layout throws and the module
    // is left unpatched.
    internal static class Il
    {
        internal static void Require(bool found, string what)
        {
            if (!found) throw new InvalidOperationException("pattern not found: " + what);
        }

        /// <summary>
        /// Counts matching instructions across the whole list, so callers can require an exact
        /// number of occurrences.
        /// </summary>
        internal static int Count(List<CodeInstruction> code, Func<CodeInstruction, bool> match)
        {
            int n = 0;
            foreach (var i in code) if (match(i)) n++;
            return n;
        }
    }
}
