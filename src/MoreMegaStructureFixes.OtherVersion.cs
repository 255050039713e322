/*
 * Lets the add-on's production-statistics calculator handle indices past the real factory array.
 * Transpilers on ProductionExtraInfoCalculator's GameTick and CalculateImmediately route their
 * factories[index] read through Lookup, which builds a bare PlanetFactory carrying only the index
 * for slots after the real factories. CalculateFactory hands such factories to the add-on's
 * CalculateFactory_IA, whose prefix here lets it run only for a star whose StarMegaStructureType
 * entry is 4 and that has a Dyson sphere, and otherwise just resets that slot's statistics.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using MoreMegaStructure;

namespace ModsPatch
{
    public static class MoreMegaStructureFixes
    {
        public const string Target = "Gnimaerd.DSP.plugin.MoreMegaStructure";

        public static bool AlreadyFixed()
        {
            return AccessTools.Method(typeof(UIStatisticsPatcher), "CalculatorFactoryPrefix") != null;
        }

        /// <summary>
        /// The add-on's ProductionExtraInfoCalculator_GameTick_Prefix body is skipped and reports
        /// true.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIStatisticsPatcher), "ProductionExtraInfoCalculator_GameTick_Prefix")]
        private static bool DisableOldGameTickPrefix(ref bool __result)
        {
            __result = true;
            return false;
        }

        /// <summary>
        /// With 10 factories and 5 stars, index 3 returns the real factory, 12 a new factory whose
        /// index property is set to 12 by reflection, and 15 throws.
        /// </summary>
        public static PlanetFactory Lookup(GameData gameData, int factoryIndex)
        {
            if (factoryIndex >= 0 && factoryIndex < gameData.factories.Length) return gameData.factories[factoryIndex];
            if (factoryIndex >= gameData.factories.Length + gameData.galaxy.starCount)
                throw new ArgumentOutOfRangeException("factoryIndex");
            var factory = new PlanetFactory();
            AccessTools.Property(typeof(PlanetFactory), "index").SetValue(factory, factoryIndex, null);
            return factory;
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(ProductionExtraInfoCalculator), "GameTick")]
        private static IEnumerable<CodeInstruction> GameTick(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceFactoryLookup(instructions);
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(ProductionExtraInfoCalculator), "CalculateImmediately")]
        private static IEnumerable<CodeInstruction> CalculateImmediately(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceFactoryLookup(instructions);
        }

        /// <summary>
        /// Matches ldfld factories, ldloc, ldelem.ref. Turning the load into nop leaves the
        /// GameData instance on the stack, so the call receives it and the index as Lookup's two
        /// arguments. Instructions are edited in place, keeping their labels.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceFactoryLookup(IEnumerable<CodeInstruction> instructions)
        {
            var result = new List<CodeInstruction>(instructions);
            var factories = AccessTools.Field(typeof(GameData), "factories");
            int count = 0;
            for (int i = 0; i + 2 < result.Count; i++)
            {
                if (result[i].LoadsField(factories) && result[i + 1].IsLdloc()
                    && result[i + 2].opcode == OpCodes.Ldelem_Ref)
                {
                    result[i].opcode = OpCodes.Nop;
                    result[i].operand = null;
                    result[i + 2].opcode = OpCodes.Call;
                    result[i + 2].operand = AccessTools.Method(typeof(MoreMegaStructureFixes), "Lookup");
                    count++;
                }
            }
            Il.Require(count == 1, "ProductionExtraInfoCalculator factory lookup (" + count + ")");
            return result;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ProductionExtraInfoCalculator), "CalculateFactory")]
        private static bool CalculateFactory(ProductionExtraInfoCalculator __instance, GameData gameData, PlanetFactory factory)
        {
            // Null and real factories, those with an index below the array length, go to the
            // original.
            if (factory == null || factory.index < gameData.factories.Length) return true;
            UIStatisticsPatcher.CalculateFactory_IA(ref __instance, gameData, factory.index);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIStatisticsPatcher), "CalculateFactory_IA")]
        private static bool CalculateFactoryIA(ref ProductionExtraInfoCalculator __0,
            GameData gameData, int factoryIndex)
        {
            var __instance = __0;
            int star = UIStatisticsPatcher.FactoryIndex2StarIndex(factoryIndex);
            var starTypes = MoreMegaStructure.MoreMegaStructure.StarMegaStructureType;
            if (star >= 0 && star < starTypes.Length && starTypes[star] == 4
                && gameData.dysonSpheres != null && star < gameData.dysonSpheres.Length
                && gameData.dysonSpheres[star] != null) return true;
            var stat = __instance.productionStatistics.factoryStatPool[factoryIndex];
            stat.ResetRefSpeed();
            stat.ResetStorageCount();
            stat.ResetDetailedStorageCount();
            stat.ResetTransportStorageCount();
            return false;
        }
    }
}
