/*
 * Takes over the BigInventory plugin's resizing of the player's main inventory. The inventory is
 * rebuilt after a save loads, a new game starts or certain tech functions unlock. The plugin's own
 * postfixes are disabled, and its tech-unlock prefix always lets the game's method run. Apply
 * measures used slots with UsedBounds and picks a grid with Plan under ScreenLimits. It then grows
 * the package in place, or moves slots with Relayout when a dimension shrinks.
 */
using System;
using System.Reflection;
using DSPBigInventory;
using HarmonyLib;

namespace ModsPatch;

public static class BigInventoryFixes
{
    public const string Target = "Appun.DSP.plugin.BigInventory";
    public static bool AlreadyFixed() => typeof(DSPBigInventory.DSPBigInventory).Assembly
        .GetType("DSPBigInventory.ScreenLimits") != null;

    [HarmonyPrepare]
    private static void Prepare(MethodBase original)
    {
        // Harmony calls a prepare method once with a null original before the per-method calls, so
        // this switches ScreenLimits on once.
        if (original == null) ModsPatch.BigInventory.ScreenLimits.Active = true;
    }

    [HarmonyPrefix,
        HarmonyPatch(typeof(DSPBigInventory.DSPBigInventory), nameof(DSPBigInventory.DSPBigInventory.Mecha_Import_Postfix)),
        HarmonyPatch(typeof(DSPBigInventory.DSPBigInventory), nameof(DSPBigInventory.DSPBigInventory.Mecha_SetForNewGame_Postfix)),
        HarmonyPatch(typeof(DSPBigInventory.DSPBigInventory), nameof(DSPBigInventory.DSPBigInventory.UIInventoryWindow_OnPackageSizeChange_Postfix))]
    private static bool Skip() => false;

    /// <summary>
    /// Makes the plugin's prefix report true without running its body, so the game's
    /// UnlockTechFunction always runs.
    /// </summary>
    [HarmonyPrefix,
        HarmonyPatch(typeof(DSPBigInventory.DSPBigInventory), nameof(DSPBigInventory.DSPBigInventory.GameHistoryData_UnlockTechFunction_Prefix))]
    private static bool AllowResearch(ref bool __result)
    {
        __result = true;
        return false;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.Import)),
        HarmonyPatch(typeof(Player), nameof(Player.SetForNewGame))]
    private static void Loaded(Player __instance) => Apply(__instance);

    [HarmonyPostfix, HarmonyPatch(typeof(GameHistoryData), nameof(GameHistoryData.UnlockTechFunction))]
    private static void Researched(int func)
    {
        if (func == 5 || func == 32 || func == 38) Apply(GameMain.mainPlayer);
    }

    private static void Apply(Player player)
    {
        // Missing config entries fall back to 16 columns, 14 rows, 5 delivery columns and
        // non-native mode.
        Apply(player, DSPBigInventory.DSPBigInventory.colCount?.Value ?? 16,
            DSPBigInventory.DSPBigInventory.rowCount?.Value ?? 14,
            DSPBigInventory.DSPBigInventory.DeliveryColCount?.Value ?? 5,
            DSPBigInventory.DSPBigInventory.defaultSetting?.Value ?? false);
    }

    private static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

    /// <summary>
    /// A slot counts as used if it has an item, a count or a filter. The outputs are the furthest
    /// used column and row, counted from one. Example: with 10 columns and slot 23 in use, row 3
    /// and column 4.
    /// </summary>
    public static void UsedBounds(StorageComponent package, int columns,
        out int usedColumns, out int usedRows)
    {
        usedColumns = 0;
        usedRows = 0;
        for (int i = 0; i < package.size; i++)
            if (package.grids[i].itemId != 0 || package.grids[i].count != 0
                || package.grids[i].filter != 0)
            {
                usedRows = Math.Max(usedRows, i / columns + 1);
                usedColumns = Math.Max(usedColumns, i % columns + 1);
            }
    }

    public static void Plan(int configColumns, int configRows, int oldColumns, int oldSize,
        int usedColumns, int usedRows, int deliveryColumns,
        out int columns, out int rows)
    {
        // Config is clamped to 10–30 columns and 1–100 rows. oldRows rounds up, so 121 slots at 10
        // columns is 13 rows.
        configColumns = Clamp(configColumns, 10, 30);
        configRows = Clamp(configRows, 1, 100);
        int oldRows = (oldSize - 1) / oldColumns + 1;
        // Width never goes below 10 or below the widest used column. The screen maximum is raised
        // to that floor when it is smaller.
        int requiredColumns = Math.Max(10, usedColumns);
        int maxColumns = Math.Max(ModsPatch.BigInventory.ScreenLimits.MaxColumns(deliveryColumns),
            requiredColumns);
        int keepColumns = Clamp(oldColumns, requiredColumns, maxColumns);
        int targetColumns = Clamp(Math.Max(configColumns, keepColumns), keepColumns, maxColumns);
        int keepRows = Math.Max(configRows, oldRows);
        // Candidates are tried in this order: preferred width with kept rows, then current width
        // with kept rows, then both widths with the old row count. The first one Acceptable passes
        // wins.
        int[] candidateColumns = { targetColumns, keepColumns, targetColumns, keepColumns };
        int[] candidateRows = { keepRows, keepRows, oldRows, oldRows };
        for (int i = 0; i < candidateColumns.Length; i++)
            if (Acceptable(candidateColumns[i], candidateRows[i], oldSize, usedColumns, usedRows,
                deliveryColumns))
            {
                columns = candidateColumns[i];
                rows = candidateRows[i];
                return;
            }
        // If none pass, each width from keepColumns up to the maximum gets enough rows to hold the
        // old size or keepColumns times the config rows, whichever is larger, rounded up.
        long requiredSize = Math.Max(oldSize, (long)keepColumns * configRows);
        for (int candidate = keepColumns; candidate <= maxColumns; candidate++)
        {
            int candidateRows2 = (int)Math.Max(usedRows, (requiredSize + candidate - 1) / candidate);
            if (Acceptable(candidate, candidateRows2, oldSize, usedColumns, usedRows, deliveryColumns))
            {
                columns = candidate;
                rows = candidateRows2;
                return;
            }
        }
        // As a last resort the width is kept and the screen row limit is used, or more rows if
        // items sit lower.
        columns = keepColumns;
        rows = Math.Max(ModsPatch.BigInventory.ScreenLimits.MaxRows(keepColumns, deliveryColumns), usedRows);
    }

    private static bool Acceptable(int columns, int rows, int oldSize,
        int usedColumns, int usedRows, int deliveryColumns)
    {
        // A layout must cover every used slot and stay within the screen row limit unless used
        // rows already exceed it. It must also hold at most 400 slots, or the old size if that is
        // larger.
        return columns >= usedColumns && rows >= usedRows
            && rows <= Math.Max(ModsPatch.BigInventory.ScreenLimits.MaxRows(columns, deliveryColumns), usedRows)
            && (long)columns * rows <= Math.Max(400, oldSize);
    }

    /// <summary>
    /// Refuses, changing nothing, when any non-empty slot would fall outside the new grid.
    /// Otherwise each slot keeps its row and column. Example: going from width 12 to 10, slot 25
    /// (row 2, column 1) moves to index 21.
    /// </summary>
    public static bool Relayout(Player player, int newColumns, int newRows)
    {
        StorageComponent package = player.package;
        int oldColumns = player.GetPackageColumnCount();
        long capacity = (long)newColumns * newRows;
        if (newColumns < 1 || newRows < 1 || capacity > int.MaxValue) return false;
        for (int index = 0; index < package.size; index++)
            if ((index / oldColumns >= newRows || index % oldColumns >= newColumns)
                && (package.grids[index].itemId != 0 || package.grids[index].count != 0
                    || package.grids[index].filter != 0))
                return false;
        StorageComponent.GRID[] grids = new StorageComponent.GRID[(int)capacity];
        for (int index = 0; index < package.size; index++)
            if (index / oldColumns < newRows && index % oldColumns < newColumns)
                grids[index / oldColumns * newColumns + index % oldColumns] = package.grids[index];
        player.packageColCount = newColumns;
        package.grids = grids;
        package.size = (int)capacity;
        package.ResetOptimizationFlags();
        package.NotifyStorageChange();
        package.NotifyStorageSizeChange();
        return true;
    }

    public static void Apply(Player player, int columns, int rows, int deliveryColumns, bool native)
    {
        if (native || player?.package == null) return;
        deliveryColumns = Clamp(deliveryColumns, 0, 5);
        int oldColumns = player.GetPackageColumnCount();
        int oldSize = player.package.size;
        int oldRows = (oldSize - 1) / oldColumns + 1;
        // The delivery package's current width is used if it is larger than the config, so screen
        // limits leave room for it.
        int deliveryRequest = player.deliveryPackage != null
            ? Math.Max(player.deliveryPackage.colCount, deliveryColumns) : deliveryColumns;
        UsedBounds(player.package, oldColumns, out int usedColumns, out int usedRows);
        Plan(columns, rows, oldColumns, oldSize, usedColumns, usedRows, deliveryRequest,
            out int newColumns, out int newRows);
        // checked makes an overflowing product throw instead of wrapping.
        int newSize = checked(newColumns * newRows);
        // When neither dimension shrinks, the package grows in place, with column remapping when
        // the width changes. Otherwise Relayout moves slots and may refuse.
        if (newColumns >= oldColumns && newRows >= oldRows)
        {
            player.packageColCount = newColumns;
            if (newColumns != oldColumns) player.package.SetSize(newSize, oldColumns, newColumns);
            else if (player.package.size < newSize) player.package.SetSize(newSize);
        }
        else if (!Relayout(player, newColumns, newRows))
        {
            Plugin.Log?.LogWarning($"BigInventory: inventory {oldColumns}x{oldRows} kept, it holds items outside {newColumns}x{newRows}");
        }
        if (newColumns != oldColumns || newRows != oldRows)
            Plugin.Log?.LogInfo($"BigInventory: inventory {oldColumns}x{oldRows} -> {player.GetPackageColumnCount()}x{(player.package.size - 1) / player.GetPackageColumnCount() + 1} ({ModsPatch.BigInventory.ScreenLimits.Describe(deliveryRequest, newColumns)})");
        if (player.deliveryPackage != null)
        {
            // The delivery width only ever grows before OnPackageSizeChange is called.
            player.deliveryPackage.colCount = Math.Max(player.deliveryPackage.colCount, deliveryColumns);
            player.OnPackageSizeChange();
        }
    }
}
