// Stand-in for the BigInventory add-on (not served): its plug-in, settings and its own resize hooks,
// applied in Awake as in the game.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace DSPBigInventory
{
    [BepInPlugin("Appun.DSP.plugin.BigInventory", "BigInventory", "1.0.8")]
    public class DSPBigInventory : BaseUnityPlugin
    {
        public static ConfigEntry<int> colCount, rowCount, DeliveryColCount;
        public static ConfigEntry<bool> defaultSetting;

        void Awake()
        {
            var harmony = new Harmony("Appun.DSP.plugin.BigInventory");
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Import)), postfix: new HarmonyMethod(typeof(DSPBigInventory), nameof(Mecha_Import_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetForNewGame)), postfix: new HarmonyMethod(typeof(DSPBigInventory), nameof(Mecha_SetForNewGame_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.OnPackageSizeChange)), postfix: new HarmonyMethod(typeof(DSPBigInventory), nameof(UIInventoryWindow_OnPackageSizeChange_Postfix)));
            harmony.Patch(AccessTools.Method(typeof(GameHistoryData), nameof(GameHistoryData.UnlockTechFunction)), prefix: new HarmonyMethod(typeof(DSPBigInventory), nameof(GameHistoryData_UnlockTechFunction_Prefix)));
        }

        /// <summary>Sets the package to the configured columns and rows, dropping what no longer fits.</summary>
        static void Resize(Player player)
        {
            if (player == null || defaultSetting?.Value == true) return;
            player.packageColCount = colCount?.Value ?? 16;
            player.package.size = player.packageColCount * (rowCount?.Value ?? 14);
            System.Array.Resize(ref player.package.grids, player.package.size);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Mecha_Import_Postfix(Player __instance) => Resize(__instance);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Mecha_SetForNewGame_Postfix(Player __instance) => Resize(__instance);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UIInventoryWindow_OnPackageSizeChange_Postfix(Player __instance)
        {
            if (__instance.deliveryPackage != null) __instance.deliveryPackage.colCount = DeliveryColCount?.Value ?? 5;
        }

        /// <summary>The package size tech is the add-on's to handle: the game's own unlock of it is skipped.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GameHistoryData_UnlockTechFunction_Prefix(int func) => func != 5;
    }
}
