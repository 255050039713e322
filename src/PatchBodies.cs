/*
 * Patches several add-ons with Harmony so they keep working in cases they don't handle. Each
 * static class names its host plugin in Target and reports through AlreadyFixed whether that build
 * of the host already has the change. Its attributes then either skip a host hook (a prefix
 * returning false) or wrap game methods. The station, dispenser and generator patches replace the
 * host's fill logic with Missing, which bounds the shortfall, and Take, which draws items from the
 * player's packages. The inventory patch plans a grid size from config, screen limits and used
 * slots, then grows or repacks the package.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace ModsPatch;

/// <summary>
/// Guards the host's star detail hooks and the game's star and planet detail views against a null
/// GameMain.history, and puts universeObserveLevel back after each wrapped view method.
/// </summary>
public static class AllPlanetInfoFixes
{
    public const string Target = "Appun.DSP.plugin.AllPlanetInfo";
    // True only if the host mod already carries this fix.
    public static bool AlreadyFixed()
    {
        // AccessTools.all is used so a private or static startSlotNo also counts as present.
        return typeof(DSPAllPlanetInfo.InfoCreater).GetField("startSlotNo", AccessTools.all) != null;
    }

    // Without history, skip the host mod's star detail hooks and let the original methods run.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DSPAllPlanetInfo.Hook), "UIStarDetail_Prefix")]
    private static bool NoHistoryPrefix(ref int __state, ref bool __result)
    {
        // With history present, the host hook runs as it would unpatched.
        if (GameMain.history != null) { return true; }
        // Without history, -1 marks the level as not captured, and the true result lets the game's
        // own method go on while the host hook body is skipped.
        __state = -1;
        __result = true;
        return false;
    }
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DSPAllPlanetInfo.Hook), "UIStarDetail_Postfix")]
    private static bool NoHistoryPostfix(int __state)
    {
        // The host's postfix hook runs only when a state of 0 or more was recorded and history
        // still exists, so the -1 set above keeps it away from the missing history.
        return __state >= 0 && GameMain.history != null;
    }
    // Restore the temporary observation level even when Unity throws inside an original method.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(UIStarDetail), nameof(UIStarDetail.OnStarDataSet))]
    [HarmonyPatch(typeof(UIStarDetail), "RefreshDynamicProperties")]
    [HarmonyPatch(typeof(UIPlanetDetail), nameof(UIPlanetDetail.OnPlanetDataSet))]
    [HarmonyPatch(typeof(UIPlanetDetail), "RefreshDynamicProperties")]
    [HarmonyPatch(typeof(UIStarmap), "OnCursorFunction2Click")]
    [HarmonyPatch(typeof(UIStarmap), nameof(UIStarmap.OnStarClick))]
    private static void RememberLevel(out int __state) { __state = GameMain.history?.universeObserveLevel ?? -1; }
    /// <summary>
    /// This finalizer is paired with RememberLevel above on the same six methods. Priority.First
    /// makes that prefix run before other prefixes, so __state holds the level before any of them
    /// changes it, or -1 without history. The finalizer runs whether or not the method threw,
    /// writes that level back, and returns the exception unchanged so Harmony still rethrows it;
    /// null means nothing was thrown.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(UIStarDetail), nameof(UIStarDetail.OnStarDataSet))]
    [HarmonyPatch(typeof(UIStarDetail), "RefreshDynamicProperties")]
    [HarmonyPatch(typeof(UIPlanetDetail), nameof(UIPlanetDetail.OnPlanetDataSet))]
    [HarmonyPatch(typeof(UIPlanetDetail), "RefreshDynamicProperties")]
    [HarmonyPatch(typeof(UIStarmap), "OnCursorFunction2Click")]
    [HarmonyPatch(typeof(UIStarmap), nameof(UIStarmap.OnStarClick))]
    private static Exception RestoreLevel(int __state, Exception __exception)
    {
        // Restoring is skipped when the level was never captured or history disappeared during the
        // call.
        if (__state >= 0 && GameMain.history != null) { GameMain.history.universeObserveLevel = __state; }
        return __exception;
    }
}

/// <summary>
/// Replaces the host's automatic filling of new generators, stations and dispensers, and its
/// fill-all actions, with versions that act only on the player's own factory and take every added
/// item from the player's packages through Take.
/// </summary>
public static class AuxilaryfunctionFixes
{
    public const string Target = "cn.blacksnipe.dsp.Auxilaryfunction";
    // Auxilaryfunction.NativeInventory exists only in builds that already carry this fix.
    public static bool AlreadyFixed()
    {
        // The type is looked up by name in the host assembly, so no compile-time reference to it
        // is needed.
        return typeof(Auxilaryfunction.Auxilaryfunction).Assembly.GetType(
            "Auxilaryfunction.NativeInventory") != null;
    }

    // Missing transport capacity, bounded by both storage and the configured target. Int64
    // arithmetic prevents transient overflow and all negative counts are harmless.
    public static int Missing(int capacity, int idle, int working, int target)
    {
        // Capacity and target are clamped to zero or more and the smaller one wins; idle and
        // working are subtracted as non-negative longs and the result floors at zero. For capacity
        // 50, target 30, idle 10 and working 5: 30 - 10 - 5 = 15. With int.MaxValue as capacity,
        // only the target bounds it.
        return (int)Math.Max(0L, Math.Min(Math.Max(0, capacity), Math.Max(0, target))
            - Math.Max(0L, idle) - Math.Max(0L, working));
    }

    private static bool HasItem(Player player, int itemId)
    {
        // Reports presence, not a count: true when the item is in the main package, in hand with a
        // positive count, or in an active delivery grid.
        if (player == null || itemId <= 0) { return false; }
        if (player.package.GetItemCount(itemId) > 0
            || player.inhandItemId == itemId && player.inhandItemCount > 0) { return true; }
        DeliveryPackage delivery = player.deliveryPackage;
        // A locked or absent delivery package is not searched.
        if (delivery == null || !delivery.unlocked) { return false; }
        for (int i = 0; i < delivery.grids.Length; i++)
        {
            if (delivery.IsGridActive(i) && delivery.grids[i].itemId == itemId
                && delivery.grids[i].count > 0) { return true; }
        }
        return false;
    }

    // Takes up to the requested count from all of the player's packages and returns the count taken.
    private static int Take(Player player, int itemId, int requested)
    {
        // Nothing is taken for a null player or utility, or for a request of zero or less. left is
        // passed by reference, and its value after the call is returned as the count taken.
        if (player?.packageUtility == null || requested <= 0) { return 0; }
        int left = requested, inc = 0;
        player.packageUtility.TryTakeItemFromAllPackages(ref itemId, ref left, ref inc, true);
        return left;
    }

    /// <summary>
    /// Same as the Take above, but it also hands back the accumulated increment of the taken items,
    /// which FillFuel stores on the generator along with the count.
    /// </summary>
    private static int Take(Player player, int itemId, int requested, out int inc)
    {
        inc = 0;
        if (player?.packageUtility == null || requested <= 0) { return 0; }
        int left = requested;
        player.packageUtility.TryTakeItemFromAllPackages(ref itemId, ref left, ref inc, true);
        return left;
    }

    /// <summary>
    /// Tops a generator's fuel up to target from the player's stock. It acts only when the
    /// generator belongs to the player's current factory and its id lies inside the pool's used
    /// range.
    /// </summary>
    private static void FillFuel(Player player, PlanetFactory factory,
                                 int generatorId, int itemId, int target)
    {
        if (player == null || player.factory != factory || factory?.powerSystem == null
            || generatorId <= 0 || generatorId >= factory.powerSystem.genCursor) { return; }
        ref PowerGeneratorComponent gen = ref factory.powerSystem.genPool[generatorId];
        ItemProto item = LDB.items.Select(itemId);
        // Nothing is done when the generator already holds the target or more.
        if (target <= gen.fuelCount) { return; }
        // Only fill generators that burn this item and whose existing fuel matches it.
        if (gen.id != generatorId || gen.fuelMask != 4 || item == null || itemId > short.MaxValue
            || item.HeatValue <= 0L || (item.FuelType & gen.fuelMask) == 0
            || (gen.fuelCount > 0 && gen.fuelId != itemId)) { return; }
        // fuelCount and accumulated increments are independent Int16 fields. Do not transfer more
        // items than can be represented when the stack already has large speed increments.
        int fuelRoom = Math.Min(Math.Max(0, target - gen.fuelCount),
            Math.Min(short.MaxValue - gen.fuelCount, (short.MaxValue - gen.fuelInc) / 10));
        // For target 100, fuelCount 20 and fuelInc 32000, fuelRoom is min(80, min(32747, 767 / 10
        // = 76)) = 76 items. The tenth keeps room for up to ten increment units per item taken.
        int count = Take(player, itemId, fuelRoom, out int inc);
        if (count <= 0) { return; }
        // An empty generator gets a fresh fuel id through SetNewFuel. A non-empty one, already
        // checked to hold the same item, just has both counters raised.
        if (gen.fuelCount == 0) { gen.SetNewFuel(itemId, (short)count, (short)inc); }
        else { gen.fuelCount += (short)count; gen.fuelInc += (short)inc; }
    }

    /// <summary>
    /// True only when the host's player exists and stands on the given factory. Every patch below
    /// uses this to leave other factories untouched.
    /// </summary>
    private static bool Own(PlanetFactory factory)
    {
        return Auxilaryfunction.Auxilaryfunction.player != null && factory != null
            && Auxilaryfunction.Auxilaryfunction.player.factory == factory;
    }

    /// <summary>
    /// Replaces the host's handling of a new generator: when the host's auto-set option is on, the
    /// generator at id __0 is fuelled with the configured item up to the configured amount.
    /// Returning false means the host method never runs, even for factories that are not the
    /// player's.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Auxilaryfunction.AuxilaryfunctionPatch),
        nameof(Auxilaryfunction.AuxilaryfunctionPatch.NewGeneratorComponentPatch))]
    private static bool NewGenerator(ref int __0, PowerSystem __1)
    {
        if (Own(__1.factory) && Auxilaryfunction.AuxConfig.autosetSomevalue_bool.Value)
        {
            FillFuel(Auxilaryfunction.Auxilaryfunction.player, __1.factory, __0,
                Auxilaryfunction.AuxConfig.auto_supply_starfuelID.Value,
                Auxilaryfunction.AuxConfig.auto_supply_starfuel.Value);
        }
        return false;
    }

    /// <summary>
    /// Replaces the host's handling of a newly built station. Each setting applies only when its
    /// named entry is enabled in the host's build targets, and the host's body is always skipped.
    /// Items come from the player through Take, so a short stock adds fewer than Missing asks for.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Auxilaryfunction.AuxilaryfunctionPatch),
        nameof(Auxilaryfunction.AuxilaryfunctionPatch.NewStationComponentPatch))]
    private static bool NewStation(ref StationComponent __0, PlanetTransport __1)
    {
        StationComponent station = __0;
        if (station == null || !Own(__1.factory)) { return false; }
        Player player = Auxilaryfunction.Auxilaryfunction.player;
        if (Auxilaryfunction.AuxConfig.auto_supply_station.Value
            && !station.isCollector && !station.isVeinCollector)
        {
            // Drone capacity is the length of workDroneDatas, or 0 when it is null, which then
            // makes Missing 0.
            if (Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("填充飞机数量"))
            { station.idleDroneCount += Take(player, 5001, Missing(station.workDroneDatas?.Length ?? 0,
                station.idleDroneCount, station.workDroneCount, Auxilaryfunction.AuxConfig.auto_supply_drone.Value)); }
            // The configured distance is treated as degrees and stored as its cosine: 60 gives
            // 0.5, 180 gives -1.
            if (Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("运输机最远路程"))
            { station.tripRangeDrones = Math.Cos(Auxilaryfunction.AuxConfig.stationdronedist.Value * Math.PI / 180.0); }
            if (Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("最大充电功率"))
            {
                // Power per tick is the configured value times 16667, so 30 gives 500010. Above
                // 60, a non-stellar station is held at 1000020.
                long power = (long)Auxilaryfunction.AuxConfig.stationmaxpowerpertick.Value * 16667L;
                if (Auxilaryfunction.AuxConfig.stationmaxpowerpertick.Value > 60f
                    && !station.isStellar) { power = 1000020L; }
                __1.planet.factory.powerSystem.consumerPool[station.pcId].workEnergyPerTick = power;
            }
            // A start-carry of 0 gives 1. Otherwise the value is scaled by 10, truncated, and
            // scaled by 10 again: 0.55 gives 50.
            if (Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("运输机起送量"))
            { station.deliveryDrones = Auxilaryfunction.AuxConfig.DroneStartCarry.Value == 0f
                ? 1 : (int)(Auxilaryfunction.AuxConfig.DroneStartCarry.Value * 10f) * 10; }
            // The warper, warp distance and ship settings apply to stellar stations only.
            if (station.isStellar)
            {
                // Warpers have no capacity bound here, so only the configured target limits them.
                if (Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("翘曲填充数量"))
                { station.warperCount += Take(player, 1210, Missing(int.MaxValue,
                    station.warperCount, 0, Auxilaryfunction.AuxConfig.auto_supply_warp.Value)); }
                if (Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("曲速启用路程"))
                { station.warpEnableDist = Auxilaryfunction.AuxConfig.stationwarpdist.Value * 40000.0; }
                if (Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("运输船起送量"))
                { station.deliveryShips = Auxilaryfunction.AuxConfig.ShipStartCarry.Value == 0f
                    ? 1 : (int)(Auxilaryfunction.AuxConfig.ShipStartCarry.Value * 10f) * 10; }
                // Ship capacity is capped at 64 even when workShipDatas is longer.
                if (Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("填充飞船数量"))
                { station.idleShipCount += Take(player, 5002, Missing(Math.Min(64,
                    station.workShipDatas?.Length ?? 0), station.idleShipCount, station.workShipCount,
                    Auxilaryfunction.AuxConfig.auto_supply_ship.Value)); }
                // A ship range above 60 becomes a fixed 24000000000. Otherwise it is the value
                // times 2400000, so 10 gives 24000000.
                if (Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("运输船最远路程"))
                { station.tripRangeShips = Auxilaryfunction.AuxConfig.stationshipdist.Value > 60
                    ? 24000000000L : Auxilaryfunction.AuxConfig.stationshipdist.Value * 2400000L; }
            }
        }
        // Vein collectors are handled apart from the block above. Their miner, found through the
        // station's minerId, gets the configured rate times 1000 as its speed.
        if (Auxilaryfunction.AuxConfig.auto_supply_station.Value && station.isVeinCollector
            && Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("大型采矿机采矿速率"))
        {
            __1.factory.factorySystem.minerPool[station.minerId].speed
                = Auxilaryfunction.AuxConfig.veincollectorspeed.Value * 1000;
        }
        return false;
    }

    /// <summary>
    /// Fills a new dispenser's idle couriers. Its capacity is the smaller of the courier data and
    /// order array lengths, so a null for either gives zero. Ids of 0 or less and factories other
    /// than the player's are ignored.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Auxilaryfunction.AuxilaryfunctionPatch),
        nameof(Auxilaryfunction.AuxilaryfunctionPatch.NewDispenserComponentPatch))]
    private static bool NewDispenser(int __0, PlanetTransport __1)
    {
        if (__0 <= 0 || !Own(__1.factory) || !Auxilaryfunction.AuxConfig.autosetCourier_bool.Value
            || !Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("填充配送机数量")) { return false; }
        DispenserComponent dispenser = __1.dispenserPool[__0];
        if (dispenser != null) { dispenser.idleCourierCount += Take(Auxilaryfunction.Auxilaryfunction.player,
            5003, Missing(Math.Min(dispenser.workCourierDatas?.Length ?? 0,
            dispenser.orders?.Length ?? 0), dispenser.idleCourierCount, dispenser.workCourierCount,
            Auxilaryfunction.AuxConfig.auto_supply_Courier.Value)); }
        return false;
    }

    /// <summary>
    /// Returns the host's configured local planet factory, or null when it is not the factory the
    /// player stands on.
    /// </summary>
    private static PlanetFactory OwnLocalFactory()
    {
        PlanetFactory factory = Auxilaryfunction.AuxConfig.LocalPlanet?.factory;
        return Own(factory) ? factory : null;
    }

    /// <summary>
    /// Runs the courier fill across every dispenser of the player's local factory, skipping empty
    /// pool slots and ids of 0 or less. It uses the same capacity rule as NewDispenser.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Auxilaryfunction.Services.LogisticsService), nameof(Auxilaryfunction.Services.LogisticsService.AddCourierToAllStar))]
    private static bool AddCourierToAllStar()
    {
        PlanetFactory factory = OwnLocalFactory();
        if (factory == null || !Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("填充配送机数量")) { return false; }
        foreach (DispenserComponent dispenser in factory.transport.dispenserPool)
        {
            if (dispenser == null || dispenser.id <= 0) { continue; }
            int missing = Missing(Math.Min(dispenser.workCourierDatas?.Length ?? 0,
                dispenser.orders?.Length ?? 0), dispenser.idleCourierCount, dispenser.workCourierCount,
                Auxilaryfunction.AuxConfig.auto_supply_Courier.Value);
            // Take is called only when something is missing, so a full dispenser costs no package
            // search.
            if (missing > 0) { dispenser.idleCourierCount += Take(Auxilaryfunction.Auxilaryfunction.player, 5003, missing); }
        }
        return false;
    }

    /// <summary>
    /// Tops up drones, ships and warpers on every non-collector station of the local factory;
    /// nothing happens on a gas planet. The three enabled flags are read once, before the loop.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Auxilaryfunction.Services.LogisticsService), nameof(Auxilaryfunction.Services.LogisticsService.AddDroneShipToStation))]
    private static bool AddDroneShipToStation()
    {
        PlanetFactory factory = OwnLocalFactory();
        if (factory == null || Auxilaryfunction.AuxConfig.LocalPlanet.type == EPlanetType.Gas) { return false; }
        bool drones = Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("填充飞机数量");
        bool ships = Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("填充飞船数量");
        bool warpers = Auxilaryfunction.Models.BuildTargetValues.IsConfigEnabled("翘曲填充数量");
        foreach (StationComponent station in factory.transport.stationPool)
        {
            if (station == null || station.isVeinCollector) { continue; }
            if (drones)
            {
                int missing = Missing(station.workDroneDatas?.Length ?? 0, station.idleDroneCount,
                    station.workDroneCount, Auxilaryfunction.AuxConfig.auto_supply_drone.Value);
                if (missing > 0) { station.idleDroneCount += Take(Auxilaryfunction.Auxilaryfunction.player, 5001, missing); }
            }
            // Ships go only to stellar stations, with the same cap of 64 as in NewStation.
            if (ships && station.isStellar)
            {
                int missing = Missing(Math.Min(64, station.workShipDatas?.Length ?? 0),
                    station.idleShipCount, station.workShipCount,
                    Auxilaryfunction.AuxConfig.auto_supply_ship.Value);
                if (missing > 0) { station.idleShipCount += Take(Auxilaryfunction.Auxilaryfunction.player, 5002, missing); }
            }
            // Warpers, like ships, go only to stellar stations, as in NewStation.
            if (warpers && station.isStellar)
            {
                int missing = Missing(int.MaxValue, station.warperCount, 0,
                    Auxilaryfunction.AuxConfig.auto_supply_warp.Value);
                if (missing > 0) { station.warperCount += Take(Auxilaryfunction.Auxilaryfunction.player, 1210, missing); }
            }
        }
        return false;
    }

    /// <summary>
    /// Fuels every generator slot of the local factory up to the configured target. Slot 0 is
    /// skipped because FillFuel rejects ids of 0 or less, and empty slots fail its id check.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Auxilaryfunction.Services.LogisticsService), nameof(Auxilaryfunction.Services.LogisticsService.AddFuelToAllStar))]
    private static bool AddFuelToAllStar()
    {
        PlanetFactory factory = OwnLocalFactory();
        if (factory?.powerSystem == null) { return false; }
        for (int genId = 1; genId < factory.powerSystem.genCursor; genId++)
        {
            FillFuel(Auxilaryfunction.Auxilaryfunction.player, factory, genId,
                Auxilaryfunction.AuxConfig.auto_supply_starfuelID.Value,
                Auxilaryfunction.AuxConfig.auto_supply_starfuel.Value);
        }
        return false;
    }

    // Item checks against the player's package also see in-hand and delivery items.
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Auxilaryfunction.Auxilaryfunction), nameof(Auxilaryfunction.Auxilaryfunction.AutoMovetounbuilt))]
    private static IEnumerable<CodeInstruction> AutoMove(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo getCount = AccessTools.Method(typeof(StorageComponent), nameof(StorageComponent.GetItemCount), new[] { typeof(int) });
        int calls = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(getCount))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(AuxilaryfunctionFixes), nameof(PlayerItemCount));
                calls++;
            }
            yield return instruction;
        }
        Il.Require(calls == 2, "Auxilaryfunction AutoMovetounbuilt GetItemCount x2");
    }

    /// <summary>
    /// For the main player's own package this returns 1 or 0 from HasItem, so the host sees an item
    /// held anywhere by the player. Other storages get their real count.
    /// </summary>
    private static int PlayerItemCount(StorageComponent package, int itemId)
    {
        Player player = GameMain.mainPlayer;
        return player != null && package == player.package ? (HasItem(player, itemId) ? 1 : 0) : package.GetItemCount(itemId);
    }
}

/// <summary>
/// Takes over inventory resizing from the host. Its own resize hooks are skipped, and Apply runs
/// after the player loads or starts a game and after certain tech functions unlock. Apply measures
/// the used slots, asks Plan for a size within screen limits, then grows the package in place or
/// repacks it with Relayout.
/// </summary>
public static class BigInventoryFixes
{
    public const string Target = "Appun.DSP.plugin.BigInventory";
    public static bool AlreadyFixed()
    {
        return typeof(DSPBigInventory.DSPBigInventory).Assembly.GetType(
            "DSPBigInventory.ScreenLimits") != null;
    }

    /// <summary>
    /// Harmony calls Prepare once with a null original before the per-target calls, so ScreenLimits
    /// is switched on once when this class is patched.
    /// </summary>
    [HarmonyPrepare]
    private static void Prepare(MethodBase original)
    {
        if (original == null) { ModsPatch.BigInventory.ScreenLimits.Active = true; }
    }

    // The host mod's own resize hooks are skipped; Loaded and Researched resize instead.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DSPBigInventory.DSPBigInventory), "Mecha_Import_Postfix")]
    [HarmonyPatch(typeof(DSPBigInventory.DSPBigInventory), "Mecha_SetForNewGame_Postfix")]
    [HarmonyPatch(typeof(DSPBigInventory.DSPBigInventory), "UIInventoryWindow_OnPackageSizeChange_Postfix")]
    private static bool Skip()
    {
        return false;
    }

    /// <summary>
    /// The host's prefix on UnlockTechFunction is skipped with a true result, so the game's own
    /// method runs and Researched then sees it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(DSPBigInventory.DSPBigInventory), "GameHistoryData_UnlockTechFunction_Prefix")]
    private static bool AllowResearch(ref bool __result)
    {
        __result = true;
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Import")]
    [HarmonyPatch(typeof(Player), "SetForNewGame")]
    private static void Loaded(Player __instance)
    {
        Apply(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameHistoryData), "UnlockTechFunction")]
    private static void Researched(int func)
    {
        // Only function ids 5, 32 and 38 trigger a resize; others leave the inventory alone.
        switch (func) { case 5: case 32: case 38: Apply(GameMain.mainPlayer); break; }
    }

    private static void Apply(Player player)
    {
        // Missing host config entries fall back to 16 columns, 14 rows, 5 delivery columns and
        // defaultSetting false.
        Apply(player, DSPBigInventory.DSPBigInventory.colCount?.Value ?? 16,
            DSPBigInventory.DSPBigInventory.rowCount?.Value ?? 14,
            DSPBigInventory.DSPBigInventory.DeliveryColCount?.Value ?? 5,
            DSPBigInventory.DSPBigInventory.defaultSetting?.Value ?? false);
    }

    private static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }

    /// <summary>
    /// Finds the smallest rectangle that holds every slot with an item, count or filter. For 10
    /// columns and used slot 23, usedRows is 3 and usedColumns is 4. An empty package gives 0 and
    /// 0.
    /// </summary>
    public static void UsedBounds(StorageComponent package, int columns,
                                  out int usedColumns, out int usedRows)
    {
        usedColumns = 0; usedRows = 0;
        for (int i = 0; i < package.size; i++)
        {
            if (package.grids[i].itemId != 0 || package.grids[i].count != 0
                || package.grids[i].filter != 0)
            {
                usedRows = Math.Max(usedRows, i / columns + 1);
                usedColumns = Math.Max(usedColumns, i % columns + 1);
            }
        }
    }

    /// <summary>
    /// Config is clamped to 10..30 columns and 1..100 rows. Columns never drop below 10 or the used
    /// width, and never exceed the screen maximum unless the used width does. Four candidates are
    /// tried in order: target columns by target rows, base columns by target rows, then both widths
    /// with the old rows. The first Acceptable one wins.
    /// </summary>
    public static void Plan(int configColumns, int configRows,
        int oldColumns, int oldSize, int usedColumns, int usedRows, int deliveryColumns,
        out int columns, out int rows)
    {
        configColumns = Clamp(configColumns, ModsPatch.BigInventory.ScreenLimits.NativeMinColumns,
            ModsPatch.BigInventory.ScreenLimits.NativeMaxColumns);
        configRows = Clamp(configRows, 1, ModsPatch.BigInventory.ScreenLimits.HardMaxRows);
        int oldRows = (oldSize - 1) / oldColumns + 1;
        int minColumns = Math.Max(ModsPatch.BigInventory.ScreenLimits.NativeMinColumns, usedColumns);
        int maxColumns = Math.Max(ModsPatch.BigInventory.ScreenLimits.MaxColumns(deliveryColumns),
            minColumns);
        int baseColumns = Clamp(oldColumns, minColumns, maxColumns);
        int targetColumns = Clamp(Math.Max(configColumns, baseColumns), baseColumns, maxColumns);
        int targetRows = Math.Max(configRows, oldRows);
        // Take config 16x14, an old 10x10 grid (size 100), nothing used and a screen maximum of 16
        // columns. Base is 10, target is 16 and target rows are 14, so 16x14 is tried first,
        // holding 224 slots, within 400.
        int[] candidateColumns = { targetColumns, baseColumns, targetColumns, baseColumns };
        int[] candidateRows = { targetRows, targetRows, oldRows, oldRows };
        for (int i = 0; i < candidateColumns.Length; i++)
        {
            if (Acceptable(candidateColumns[i], candidateRows[i], oldSize,
                usedColumns, usedRows, deliveryColumns))
            {
                columns = candidateColumns[i]; rows = candidateRows[i]; return;
            }
        }
        // When no candidate fits, each width from base to maximum is tried with enough rows for
        // the larger of the old size and base times config rows, rounded up. With 140 required and
        // 12 columns, that is 12 rows.
        long required = Math.Max(oldSize, (long)baseColumns * configRows);
        for (int c = baseColumns; c <= maxColumns; c++)
        {
            int r = (int)Math.Max(usedRows, (required + c - 1) / c);
            if (Acceptable(c, r, oldSize, usedColumns, usedRows, deliveryColumns))
            {
                columns = c; rows = r; return;
            }
        }
        // As a last resort, the base width is kept with the most rows the screen allows, never
        // fewer than the used rows.
        columns = baseColumns;
        rows = Math.Max(ModsPatch.BigInventory.ScreenLimits.MaxRows(baseColumns, deliveryColumns),
            usedRows);
    }

    /// <summary>
    /// A grid passes when it covers the used rectangle, its rows fit the screen or at least the
    /// used rows, and its slot count is at most 400, or the old size if that is larger.
    /// </summary>
    private static bool Acceptable(int columns, int rows, int oldSize,
        int usedColumns, int usedRows, int deliveryColumns)
    {
        return columns >= usedColumns && rows >= usedRows
            && rows <= Math.Max(ModsPatch.BigInventory.ScreenLimits.MaxRows(columns, deliveryColumns),
                usedRows)
            && (long)columns * rows <= Math.Max(ModsPatch.BigInventory.ScreenLimits.MaxCells, oldSize);
    }

    /// <summary>
    /// Rebuilds the package with a new column count, keeping each slot's row and column. It first
    /// refuses, changing nothing, when any non-empty slot would fall outside the new rectangle or
    /// the size overflows int.
    /// </summary>
    public static bool Relayout(Player player, int newColumns, int newRows)
    {
        var package = player.package;
        int oldColumns = player.GetPackageColumnCount();
        long requested = (long)newColumns * newRows;
        if (newColumns < 1 || newRows < 1 || requested > int.MaxValue) { return false; }
        for (int i = 0; i < package.size; i++)
        {
            if ((i / oldColumns >= newRows || i % oldColumns >= newColumns) && (package.grids[i].itemId != 0
                || package.grids[i].count != 0 || package.grids[i].filter != 0)) { return false; }
        }
        var grids = new StorageComponent.GRID[(int)requested];
        for (int i = 0; i < package.size; i++)
        {
            if (i / oldColumns < newRows && i % oldColumns < newColumns)
            {
                // Slots map by row and column: with 10 old and 12 new columns, slot 23 (row 2,
                // column 3) moves to 27.
                grids[i / oldColumns * newColumns + i % oldColumns] = package.grids[i];
            }
        }
        // Column count, grids and size are replaced before ResetOptimizationFlags and the
        // notifications run, so those calls work on the new layout.
        player.packageColCount = newColumns;
        package.grids = grids;
        package.size = (int)requested;
        package.ResetOptimizationFlags();
        package.NotifyStorageChange();
        package.NotifyStorageSizeChange();
        return true;
    }

    /// <summary>
    /// Does nothing when the host's defaultSetting is on or the player has no package. Delivery
    /// columns are clamped to 0..5, and the larger of that and the current delivery width sets the
    /// screen limits.
    /// </summary>
    public static void Apply(Player player, int columns, int rows,
                             int deliveryColumns, bool native)
    {
        if (native || player?.package == null) { return; }
        deliveryColumns = Clamp(deliveryColumns, 0, 5);
        int oldColumns = player.GetPackageColumnCount();
        int oldSize = player.package.size;
        int oldRows = (oldSize - 1) / oldColumns + 1;
        int referenceDelivery = player.deliveryPackage != null
            ? Math.Max(player.deliveryPackage.colCount, deliveryColumns) : deliveryColumns;
        UsedBounds(player.package, oldColumns, out int usedColumns, out int usedRows);
        Plan(columns, rows, oldColumns, oldSize, usedColumns, usedRows, referenceDelivery,
            out int newColumns, out int newRows);
        int newSize = checked(newColumns * newRows);
        // When neither dimension shrinks, the package grows in place: SetSize with old and new
        // widths when the width changes, plain SetSize when only rows are added. Any shrink goes
        // through Relayout, which may refuse and leave the old grid.
        if (newColumns >= oldColumns && newRows >= oldRows)
        {
            player.packageColCount = newColumns;
            if (newColumns != oldColumns) { player.package.SetSize(newSize, oldColumns, newColumns); }
            else if (player.package.size < newSize) { player.package.SetSize(newSize); }
        }
        else if (!Relayout(player, newColumns, newRows))
        {
            Plugin.Log?.LogWarning("BigInventory: inventory " + oldColumns
                + "x" + oldRows + " kept, it holds items outside "
                + newColumns + "x" + newRows);
        }
        // The result is logged from the player's actual column count and size, so a refused
        // relayout logs the old size on both sides.
        if (newColumns != oldColumns || newRows != oldRows)
        {
            Plugin.Log?.LogInfo("BigInventory: inventory " + oldColumns + "x" + oldRows + " -> "
                + player.GetPackageColumnCount() + "x" + ((player.package.size - 1)
                / player.GetPackageColumnCount() + 1) + " (" + ModsPatch.BigInventory.ScreenLimits.Describe(
                referenceDelivery, newColumns) + ")");
        }
        // The delivery width is only ever raised here, and OnPackageSizeChange runs whenever a
        // delivery package exists.
        if (player.deliveryPackage != null)
        {
            player.deliveryPackage.colCount = Math.Max(player.deliveryPackage.colCount, deliveryColumns);
            player.OnPackageSizeChange();
        }
    }
}

/// <summary>
/// Lets the user pick another building for every copy of one building in an inspected blueprint. A
/// picker opened by CreateAction offers only the items CanSwap allows, and the choice goes to
/// SwapBuildings, which rewrites the blueprint and refreshes the inspector.
/// </summary>
public static class BlueprintBuildingSwap
{
    // Building families whose members may replace each other.
    private static readonly int[][] Families =
    {
        new[] { 2303, 2304, 2305, 2318 },
        new[] { 2302, 6230, 2315, 2319 },
        new[] { 2309, 2317 },
        new[] { 6257, 6258, 6259, 6260, 6264, 6265 },
        new[] { 2106, 6229 },
        new[] { 2102, 6231 },
        new[] { 2210, 6261 },
    };

    /// <summary>
    /// True when some family lists both ids; two equal ids in one family also count.
    /// </summary>
    public static bool SameFamily(int a, int b)
    {
        for (int i = 0; i < Families.Length; i++)
        {
            if (Array.IndexOf(Families[i], a) >= 0 && Array.IndexOf(Families[i], b) >= 0) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Items can swap when either one lists the other in its Upgrades, or when both sit in one
    /// family.
    /// </summary>
    public static bool CanSwap(ItemProto source, ItemProto candidate)
    {
        if (source == null || candidate == null) { return false; }
        if (candidate.Upgrades != null && Array.IndexOf(candidate.Upgrades, source.ID) >= 0) { return true; }
        if (source.Upgrades != null && Array.IndexOf(source.Upgrades, candidate.ID) >= 0) { return true; }
        return SameFamily(source.ID, candidate.ID);
    }

    /// <summary>
    /// Decides whether a recipe of recipeType can stay on a building of buildingRecipeType. Four
    /// building types accept a listed set, and any other needs an exact match; type 18, for
    /// example, keeps types 4 and 9.
    /// </summary>
    public static bool RecipeFits(int buildingRecipeType, int recipeType)
    {
        switch (buildingRecipeType)
        {
            case 17: return recipeType == 2 || recipeType == 3 || recipeType == 16;
            case 19: return recipeType == 1 || recipeType == 11 || recipeType == 13;
            case 18: return recipeType == 4 || recipeType == 9;
            case 12: return recipeType == 2 || recipeType == 3 || recipeType == 4
                || recipeType == 5 || recipeType == 9 || recipeType == 10
                || recipeType == 15 || recipeType == 16;
            default: return buildingRecipeType == recipeType;
        }
    }

    /// <summary>
    /// The returned action gets the clicked item id, looks its proto up once, and opens CommonAPI's
    /// item picker at a fixed offset with CanSwap as the filter. A null pick does nothing.
    /// </summary>
    public static Action<int> CreateAction(UIBlueprintInspector inspector)
    {
        return itemId =>
        {
            ItemProto source = LDB.items?.Select(itemId);
            CommonAPI.Systems.UIItemPickerExtension.Popup(
                new Vector2(-300f, 238f),
                proto => { if (proto != null) { SwapBuildings(inspector, itemId, proto); } },
                proto => CanSwap(source, proto));
        };
    }

    /// <summary>
    /// Does nothing without blueprint buildings or a new item, or when the choice equals the old
    /// id. itemId and modelIndex are stored as shorts.
    /// </summary>
    public static void SwapBuildings(UIBlueprintInspector inspector, int oldItemId, ItemProto newItem)
    {
        if (inspector?.blueprint?.buildings == null || newItem == null || newItem.ID == oldItemId) { return; }
        bool assembler = newItem.prefabDesc != null && newItem.prefabDesc.isAssembler;
        int buildingRecipeType = assembler ? (int)newItem.prefabDesc.assemblerRecipeType : 0;
        foreach (BlueprintBuilding b in inspector.blueprint.buildings)
        {
            if (b == null || b.itemId != oldItemId) { continue; }
            b.itemId = (short)newItem.ID;
            b.modelIndex = (short)newItem.ModelIndex;
            // Recipes are checked only when the new building is an assembler. A recipe that
            // doesn't fit is cleared to 0, a missing recipe proto leaves it set, and
            // non-assemblers keep their recipe id.
            if (b.recipeId > 0 && assembler)
            {
                RecipeProto recipe = LDB.recipes?.Select(b.recipeId);
                if (recipe != null && !RecipeFits(buildingRecipeType, (int)recipe.Type)) { b.recipeId = 0; }
            }
        }
        // In paste mode the paste tool's states are reset before the inspector refreshes, so the
        // tool works from the changed buildings.
        if (inspector.usage == UIBlueprintInspector.EUsage.Paste && inspector.pasteBuildTool != null)
        {
            inspector.pasteBuildTool.ResetStates();
        }
        inspector.Refresh(true, true, true, false);
    }
}

/// <summary>
/// Replaces the BlueprintTweaks action for blueprint components with the swap action above;
/// AlreadyFixed always reports false.
/// </summary>
public static class BlueprintTweaksFixes
{
    public const string Target = "org.kremnev8.plugin.BlueprintTweaks";
    public static bool AlreadyFixed() { return false; }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlueprintTweaks.UIBlueprintComponentItemPatch), nameof(BlueprintTweaks.UIBlueprintComponentItemPatch.GetAction))]
    private static bool GetAction(UIBlueprintInspector inspector, ref Action<int> __result)
    {
        // The prefix hands back its own action and returns false, so the host's GetAction never
        // runs.
        __result = BlueprintBuildingSwap.CreateAction(inspector);
        return false;
    }
}
