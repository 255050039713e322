/*
 * Harmony patches on the game itself remove the cap of 80 field generators per planetary shield.
 * Transpilers on the click and blueprint-paste build checks swap the constant 80 in the limit
 * comparison for int.MaxValue. Each must find exactly one such comparison, or Il.Require throws
 * and the module is rolled back. A prefix on UpdateGeneratorMatrix takes over only when more than
 * 80 generators exist, fills the fixed 80-entry matrix with a spread-out subset chosen by
 * SelectRepresentativeIds, and caches that subset per shield until a hash of the generators
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ModsPatch
{
    // Lifts the planetary shield's 80-generator cap in the build conditions of click and blueprint-paste
    // building, and in PlanetATField.UpdateGeneratorMatrix, whose 80-slot matrix then gets a
    // representative 80 of the generators.
    public static class UnlimitedPlanetaryShield
    {
        public static bool AlreadyFixed()
        {
            return false;
        }

        // 80 followed by blt, and within a few instructions 41 stored into the "condition" field:
        // requiring the store too, so a neighbouring comparison can never be mistaken for it.
        static bool IsFieldGeneratorLimitCheck(List<CodeInstruction> code, int i, FieldInfo conditionField)
        {
            if (!code[i].LoadsConstant(80L)) return false;
            if (i + 1 >= code.Count) return false;
            OpCode op = code[i + 1].opcode;
            if (op != OpCodes.Blt && op != OpCodes.Blt_S) return false;
            // k+1 must stay inside the list, hence the bound of Count-2, and only the four
            // positions after the branch are searched.
            int end = Math.Min(code.Count - 2, i + 5);
            for (int k = i + 2; k <= end; k++)
            {
                if (code[k].LoadsConstant(41L) && code[k + 1].StoresField(conditionField)) return true;
            }
            return false;
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(BuildTool_Click), "CheckBuildConditions")]
        static IEnumerable<CodeInstruction> ClickCheckBuildConditions(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo conditionField = AccessTools.Field(typeof(BuildPreview), "condition");
            int hit = 0, label = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (IsFieldGeneratorLimitCheck(code, i, conditionField))
                {
                    // With the bound at int.MaxValue the less-than branch is always taken, so the
                    // fall-through store of 41 into condition is never reached.
                    code[i].opcode = OpCodes.Ldc_I4;
                    code[i].operand = int.MaxValue;
                    hit++;
                }
                else if (code[i].opcode == OpCodes.Ldstr && object.Equals(code[i].operand, "{0} / 80"))
                {
                    code[i].operand = "{0} / \u221E";
                    label++;
                }
            }
            // Exactly one match is required; zero or several means an unfamiliar method body, and
            // the exception makes Module.Apply undo the whole module.
            Il.Require(hit == 1, "BuildTool_Click.CheckBuildConditions field generator limit (" + hit + ")");
            Il.Require(label == 1, "BuildTool_Click.CheckBuildConditions field generator counter (" + label + ")");
            return code;
        }

        // The blueprint paste preview has the same guard.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(BuildTool_BlueprintPaste), "CheckBuildConditions")]
        static IEnumerable<CodeInstruction> BlueprintPasteCheckBuildConditions(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo conditionField = AccessTools.Field(typeof(BuildPreview), "condition");
            int hit = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (IsFieldGeneratorLimitCheck(code, i, conditionField))
                {
                    code[i].opcode = OpCodes.Ldc_I4;
                    code[i].operand = int.MaxValue;
                    hit++;
                }
            }
            Il.Require(hit == 1, "BuildTool_BlueprintPaste.CheckBuildConditions field generator limit (" + hit + ")");
            return code;
        }

        /// <summary>
        /// Fills output with up to output.Length ids of live generators, a slot being live when its
        /// stored id equals its index; index 0 is never used.
        /// </summary>
        public static int SelectRepresentativeIds(FieldGeneratorComponent[] buffer, int cursor, int[] output)
        {
            if (buffer == null || output == null || output.Length == 0) return 0;
            int bound = Math.Min(cursor, buffer.Length);
            int slots = output.Length;

            var candidateIds = new List<int>();
            // Only powered generators (holder.w above zero) are candidates; when none is powered,
            // the first live ids in index order are taken instead.
            for (int i = 1; i < bound; i++)
            {
                if (buffer[i].id == i && buffer[i].holder.w > 0f) candidateIds.Add(i);
            }
            if (candidateIds.Count == 0)
            {
                int count = 0;
                for (int i = 1; i < bound && count < slots; i++)
                {
                    if (buffer[i].id == i) output[count++] = i;
                }
                return count;
            }
            if (candidateIds.Count <= slots)
            {
                for (int i = 0; i < candidateIds.Count; i++) output[i] = candidateIds[i];
                return candidateIds.Count;
            }

            // With more candidates than slots, a greedy farthest-point pass starts at the first
            // candidate and repeatedly picks the candidate whose squared distance to its nearest
            // selected one is largest, with ties going to the lowest index. Example with
            // candidates at x=0, 1 and 10 and two slots: 0 is picked, the others score 1 and 100,
            // so 10 is picked.
            int candidateCount = candidateIds.Count;
            var selected = new bool[candidateCount];
            // Holds, per candidate, the smallest squared distance to any selected candidate; each
            // value is only ever lowered, one selection at a time.
            var nearest = new float[candidateCount];
            for (int i = 0; i < candidateCount; i++) nearest[i] = float.MaxValue;

            int current = 0;
            for (int slot = 0; slot < slots; slot++)
            {
                selected[current] = true;
                int selectedId = candidateIds[current];
                output[slot] = selectedId;
                // The last slot needs no further distances.
                if (slot == slots - 1) break;

                Vector4 a = buffer[selectedId].holder;
                int best = -1;
                float bestScore = -1.0f;
                for (int i = 0; i < candidateCount; i++)
                {
                    if (selected[i]) continue;
                    Vector4 b = buffer[candidateIds[i]].holder;
                    float dx = b.x - a.x, dy = b.y - a.y, dz = b.z - a.z;
                    float distanceSquared = dx * dx + dy * dy + dz * dz;
                    if (distanceSquared < nearest[i]) nearest[i] = distanceSquared;
                    if (nearest[i] > bestScore)
                    {
                        bestScore = nearest[i];
                        best = i;
                    }
                }
                if (best < 0)
                {
                    Array.Sort(output, 0, slot + 1);
                    return slot + 1;
                }
                current = best;
            }
            // Ids are returned in ascending order, whatever order they were picked in.
            Array.Sort(output, 0, slots);
            return slots;
        }

        /// <summary>Caches the selection until the generators' ids, positions, power or the pool cursor change.</summary>
        sealed class SelectionCache
        {
            /// <summary>
            /// Sized to the 80-entry matrix it feeds.
            /// </summary>
            public readonly int[] SelectedIds = new int[80];
            public int SelectedCount, ValidCount, PoweredCount, Cursor;
            public uint Signature;
            public bool Valid;
        }
        /// <summary>
        /// Keyed weakly by shield, so an entry goes away with its PlanetATField instead of keeping
        /// it alive.
        /// </summary>
        static readonly ConditionalWeakTable<PlanetATField, SelectionCache> Caches = new ConditionalWeakTable<PlanetATField, SelectionCache>();

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlanetATField), "UpdateGeneratorMatrix")]
        static bool UpdateGeneratorMatrix(PlanetATField __instance)
        {
            DataPool<FieldGeneratorComponent> pool = __instance != null ? __instance.defense?.fieldGenerators : null;
            // At 80 or fewer generators the original method runs unchanged.
            if (pool == null || pool.count <= 80) return true;

            // From here the original never runs, so the count is zeroed and both 80-entry arrays
            // are ensured before any early return.
            __instance.generatorCount = 0;
            if (__instance.generatorMatrix == null) __instance.generatorMatrix = new Vector4[80];
            if (__instance.generatorMatrixPresent == null) __instance.generatorMatrixPresent = new Vector4[80];
            Array.Clear(__instance.generatorMatrix, 0, 80);
            FieldGeneratorComponent[] buffer = pool.buffer;
            int cursor = pool.cursor;
            if (buffer == null) return false;

            int bound = Math.Min(cursor, buffer.Length), valid = 0, powered = 0;
            // Each live slot's index, power bit and position, truncated to sixteenths of a unit,
            // are folded into a 32-bit hash by xor and multiply. Moves smaller than a sixteenth
            // can leave the hash unchanged and keep the old selection.
            uint signature = 2166136261u;
            for (int i = 1; i < bound; i++)
            {
                if (buffer[i].id != i) continue;
                valid++;
                Vector4 holder = buffer[i].holder;
                bool isPowered = holder.w > 0f;
                if (isPowered) powered++;
                signature = (signature ^ (uint)((i << 1) | (isPowered ? 1 : 0))) * 16777619u;
                signature = (signature ^ (uint)(int)(holder.x * 16f)) * 16777619u;
                signature = (signature ^ (uint)(int)(holder.y * 16f)) * 16777619u;
                signature = (signature ^ (uint)(int)(holder.z * 16f)) * 16777619u;
            }
            SelectionCache cache = Caches.GetOrCreateValue(__instance);
            // Reselects on first use, or when either counter, the cursor or the hash differs.
            if (!cache.Valid || cache.ValidCount != valid || cache.PoweredCount != powered
                || cache.Cursor != cursor || cache.Signature != signature)
            {
                cache.SelectedCount = SelectRepresentativeIds(buffer, bound, cache.SelectedIds);
                cache.ValidCount = valid; cache.PoweredCount = powered;
                cache.Cursor = cursor; cache.Signature = signature; cache.Valid = true;
            }
            int count = 0;
            for (int i = 0; i < cache.SelectedCount; i++)
            {
                int id = cache.SelectedIds[i];
                // Each cached id is checked again against the live pool before its holder is
                // copied, so a freed slot is never written into the matrix.
                if (id > 0 && id < bound && buffer[id].id == id) __instance.generatorMatrix[count++] = buffer[id].holder;
            }
            __instance.generatorCount = count;
            return false;
        }
    }
}
