// Stand-in for the MoreMegaStructure add-on (not served): its plug-in, its star megastructure types
// and its statistics hooks; its GameTick prefix is applied in Awake as in the game.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace MoreMegaStructure
{
    [BepInPlugin("Gnimaerd.DSP.plugin.MoreMegaStructure", "MoreMegaStructure", "2.0.4")]
    public class MoreMegaStructure : BaseUnityPlugin
    {
        /// <summary>The megastructure type built at each star index; 4 has production statistics.</summary>
        public static int[] StarMegaStructureType = new int[0];

        void Awake()
        {
            new Harmony("Gnimaerd.DSP.plugin.MoreMegaStructure").Patch(AccessTools.Method(typeof(ProductionExtraInfoCalculator), nameof(ProductionExtraInfoCalculator.GameTick)),
                prefix: new HarmonyMethod(typeof(UIStatisticsPatcher), nameof(UIStatisticsPatcher.ProductionExtraInfoCalculator_GameTick_Prefix)));
        }
    }

    public static class UIStatisticsPatcher
    {
        /// <summary>Statistics slots past the planets' belong to stars, in star order.</summary>
        public static int FactoryIndex2StarIndex(int factoryIndex) => factoryIndex - GameMain.data.factories.Length;

        /// <summary>Runs the game's tick only over the planets' slots and skips it otherwise.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ProductionExtraInfoCalculator_GameTick_Prefix(ProductionExtraInfoCalculator __instance, long time)
        {
            if (time % 60 != 0) return false;
            for (int i = 0; i < __instance.gameData.factories.Length; i++)
                if (__instance.gameData.factories[i] != null) __instance.CalculateFactory(__instance.gameData, __instance.gameData.factories[i]);
            return false;
        }

        /// <summary>A star's slot: its Dyson sphere's output is the slot's reference speed.</summary>
        public static void CalculateFactory_IA(ref ProductionExtraInfoCalculator __instance, GameData gameData, int factoryIndex)
        {
            __instance.productionStatistics.factoryStatPool[factoryIndex].refSpeed = gameData.dysonSpheres[FactoryIndex2StarIndex(factoryIndex)].energyGenCurrentTick;
        }
    }
}
