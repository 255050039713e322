/*
 * Lets the base game's production statistics calculator handle the extra factory indices that
 * MoreMegaStructure uses for stars. The mod's own GameTick prefix is disabled. In GameTick and
 * CalculateImmediately, every `gameData.factories[i]` read is rewritten into a call to Lookup.
 * Lookup returns real factories as they are, or a placeholder factory that carries only an index
 * past the array. CalculateFactory then sends those placeholder indices to the mod's
 * CalculateFactory_IA. A second prefix lets CalculateFactory_IA run only for stars with a type-4
 * megastructure and a Dyson sphere, and resets the slot's statistics otherwise.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ModsPatch
{
    public static class MoreMegaStructureFixes
    {
        public const string Target = "Gnimaerd.DSP.plugin.MoreMegaStructure";

        public static bool AlreadyFixed()
        {
            // Reflection probe for CalculatorFactoryPrefix on the mod's UIStatisticsPatcher, in
            // any visibility.
            return typeof(MoreMegaStructure.UIStatisticsPatcher).GetMethod("CalculatorFactoryPrefix", AccessTools.all) != null;
        }

        [HarmonyPatch(typeof(MoreMegaStructure.UIStatisticsPatcher), "ProductionExtraInfoCalculator_GameTick_Prefix"), HarmonyPrefix]
        static bool DisableOldGameTickPrefix(ref bool __result)
        {
            // Setting true and returning false skips the mod's prefix, and the game's GameTick
            // then runs.
            __result = true;
            return false;
        }

        public static PlanetFactory Lookup(GameData gameData, int factoryIndex)
        {
            // Example: with 64 factories and 40 stars, indices 0 to 63 return the stored factory
            // (possibly null), indices 64 to 103 get a placeholder, and 104 or more throw.
            if (factoryIndex >= 0 && factoryIndex < gameData.factories.Length) return gameData.factories[factoryIndex];
            if (factoryIndex < gameData.factories.Length + gameData.galaxy.starCount)
            {
                PlanetFactory phantom = new PlanetFactory();
                // The index property is set by reflection, so the placeholder is a new, empty
                // PlanetFactory that differs from a default one only by its index.
                AccessTools.Property(typeof(PlanetFactory), "index").SetValue(phantom, factoryIndex, null);
                return phantom;
            }
            throw new ArgumentOutOfRangeException("factoryIndex");
        }

        [HarmonyPatch(typeof(ProductionExtraInfoCalculator), "GameTick"), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> GameTick(IEnumerable<CodeInstruction> instructions) => ReplaceFactoryLookup(instructions);

        [HarmonyPatch(typeof(ProductionExtraInfoCalculator), "CalculateImmediately"), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> CalculateImmediately(IEnumerable<CodeInstruction> instructions) => ReplaceFactoryLookup(instructions);

        static IEnumerable<CodeInstruction> ReplaceFactoryLookup(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            System.Reflection.FieldInfo factories = AccessTools.Field(typeof(GameData), "factories");
            int count = 0;
            // Matches the sequence ldfld factories, ldloc, ldelem.ref, which is how the methods
            // index the factories array with a local.
            for (int i = 0; i + 2 < list.Count; i++)
                if (list[i].LoadsField(factories, false) && list[i + 1].IsLdloc() && list[i + 2].opcode == System.Reflection.Emit.OpCodes.Ldelem_Ref)
                {
                    // The GameData reference loaded before ldfld stays on the stack, so the call
                    // that replaces ldelem.ref receives (GameData, index) and leaves a
                    // PlanetFactory, keeping the stack shape. A Nop is used instead of removing
                    // the instruction, so any labels attached to it survive.
                    list[i].opcode = System.Reflection.Emit.OpCodes.Nop;
                    list[i].operand = null;
                    list[i + 2].opcode = System.Reflection.Emit.OpCodes.Call;
                    list[i + 2].operand = AccessTools.Method(typeof(MoreMegaStructureFixes), "Lookup");
                    count++;
                }

            Il.Require(count == 1, "ProductionExtraInfoCalculator factory lookup (" + count + ")");
            return list;
        }

        [HarmonyPatch(typeof(ProductionExtraInfoCalculator), "CalculateFactory"), HarmonyPrefix]
        static bool CalculateFactory(ProductionExtraInfoCalculator __instance, GameData gameData, PlanetFactory factory)
        {
            // Null factories and real indices run the game's own CalculateFactory; only
            // placeholder indices go to the mod.
            if (factory == null || factory.index < gameData.factories.Length) return true;
            MoreMegaStructure.UIStatisticsPatcher.CalculateFactory_IA(ref __instance, gameData, factory.index);
            return false;
        }

        [HarmonyPatch(typeof(MoreMegaStructure.UIStatisticsPatcher), "CalculateFactory_IA"), HarmonyPrefix]
        static bool CalculateFactoryIA(ref ProductionExtraInfoCalculator __0, GameData gameData, int factoryIndex)
        {
            // The mod runs only when the star index is within StarMegaStructureType, its entry is
            // 4, and gameData.dysonSpheres has a non-null sphere at that index.
            int starIndex = MoreMegaStructure.UIStatisticsPatcher.FactoryIndex2StarIndex(factoryIndex);
            int[] types = MoreMegaStructure.MoreMegaStructure.StarMegaStructureType;
            if (starIndex >= 0 && starIndex < types.Length && types[starIndex] == 4
                && gameData.dysonSpheres != null && starIndex < gameData.dysonSpheres.Length && gameData.dysonSpheres[starIndex] != null)
                return true;

            // In every other case, the slot's reference speeds and all three storage counts are
            // cleared, and the mod's method is skipped.
            FactoryProductionStat stat = __0.productionStatistics.factoryStatPool[factoryIndex];
            stat.ResetRefSpeed();
            stat.ResetStorageCount();
            stat.ResetDetailedStorageCount();
            stat.ResetTransportStorageCount();
            return false;
        }
    }
}
