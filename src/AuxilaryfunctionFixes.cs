/*
 * Replaces several Auxilaryfunction routines that stock stations, dispensers and generators from
 * the player's inventory. They act only when the plugin's player is on the factory being changed.
 * Every replacement prefix returns false, so the plugin's own body never runs. Missing works out
 * how many units fit, and Take removes them from the player's packages. Only the amount actually
 * taken is added to stock, and FillFuel applies the same idea to generator fuel. A transpiler also
 * changes how AutoMovetounbuilt reads the player's item counts.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Auxilaryfunction;
using Auxilaryfunction.Models;
using Auxilaryfunction.Services;

namespace ModsPatch;

public static class AuxilaryfunctionFixes
{
    public const string Target = "cn.blacksnipe.dsp.Auxilaryfunction";
    public static bool AlreadyFixed() => typeof(Auxilaryfunction.Auxilaryfunction).Assembly.GetType("Auxilaryfunction.NativeInventory") != null;
    /// <summary>
    /// Clamps capacity and target at zero and takes the smaller. It then subtracts idle and
    /// working, each floored at zero, in long arithmetic so an int.MaxValue capacity cannot
    /// overflow. The result never drops below zero. Example: capacity 10, target 8, idle 3, working
    /// 2 gives 3, while idle 9 gives 0.
    /// </summary>
    public static int Missing(int capacity, int idle, int working, int target) =>
        (int)Math.Max(0L, Math.Min(Math.Max(0, capacity), Math.Max(0, target))
            - Math.Max(0L, idle) - Math.Max(0L, working));

    /// <summary>
    /// Checks the main package, the item held in hand and every active slot of an unlocked delivery
    /// package. One unit anywhere is enough.
    /// </summary>
    private static bool HasItem(Player player, int itemId)
    {
        if (player == null || itemId <= 0) return false;
        if (player.package.GetItemCount(itemId) > 0
            || (player.inhandItemId == itemId && player.inhandItemCount > 0)) return true;
        DeliveryPackage d = player.deliveryPackage;
        if (d == null || !d.unlocked) return false;
        for (int i = 0; i < d.grids.Length; i++)
            if (d.IsGridActive(i) && d.grids[i].itemId == itemId && d.grids[i].count > 0)
                return true;
        return false;
    }

    /// <summary>
    /// Returns the count TryTakeItemFromAllPackages leaves in its ref argument. Callers add this
    /// value, not the requested amount, to stock. A non-positive request takes nothing.
    /// </summary>
    private static int Take(Player player, int itemId, int requested)
    {
        if (player?.packageUtility == null || requested <= 0) return 0;
        int count = requested, inc = 0;
        player.packageUtility.TryTakeItemFromAllPackages(ref itemId, ref count, ref inc, true);
        return count;
    }

    /// <summary>
    /// Also reports the inc value that came with the items, which FillFuel adds to the generator's
    /// fuelInc.
    /// </summary>
    private static int Take(Player player, int itemId, int requested, out int inc)
    {
        inc = 0;
        if (player?.packageUtility == null || requested <= 0) return 0;
        int count = requested;
        player.packageUtility.TryTakeItemFromAllPackages(ref itemId, ref count, ref inc, true);
        return count;
    }

    private static void FillFuel(Player player, PlanetFactory factory, int generatorId, int itemId, int target)
    {
        // Handles only the player's own factory and generator ids from 1 to genCursor - 1.
        if (player == null || player.factory != factory || factory?.powerSystem == null
            || generatorId <= 0 || generatorId >= factory.powerSystem.genCursor) return;
        ref PowerGeneratorComponent element = ref factory.powerSystem.genPool[generatorId];
        ItemProto item = LDB.items.Select(itemId);
        if (target <= element.fuelCount) return;
        // Accepts only generators whose fuelMask is 4 and items with positive heat whose FuelType
        // shares that bit. The item id must fit in a short. A loaded generator accepts only its
        // current fuel, so two fuels never mix.
        if (element.id != generatorId || element.fuelMask != 4
            || item == null || itemId > short.MaxValue || item.HeatValue <= 0L
            || (item.FuelType & element.fuelMask) == 0
            || (element.fuelCount > 0 && element.fuelId != itemId)) return;
        // Tops up to the target, limited so fuelCount stays in short range and to a tenth of the
        // room left in fuelInc. Example: fuelCount 20, fuelInc 0, target 50 gives min(30,
        // min(32747, 3276)) = 30.
        int count = Math.Min(Math.Max(0, target - element.fuelCount),
            Math.Min(short.MaxValue - element.fuelCount, (short.MaxValue - element.fuelInc) / 10));
        int inc, taken = Take(player, itemId, count, out inc);
        if (taken <= 0) return;
        // An empty generator gets the item through SetNewFuel. A loaded one just has its count and
        // inc raised.
        if (element.fuelCount == 0) element.SetNewFuel(itemId, (short)taken, (short)inc);
        else { element.fuelCount += (short)taken; element.fuelInc += (short)inc; }
    }

    /// <summary>
    /// True only when the plugin's player exists and stands on this factory, so builds elsewhere
    /// are never stocked from the player's inventory.
    /// </summary>
    private static bool Own(PlanetFactory factory) =>
        Auxilaryfunction.Auxilaryfunction.player != null && factory != null
        && Auxilaryfunction.Auxilaryfunction.player.factory == factory;

    /// <summary>
    /// __0 is the new generator id. Fuel is added only when the option is on.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(AuxilaryfunctionPatch), nameof(AuxilaryfunctionPatch.NewGeneratorComponentPatch))]
    private static bool NewGenerator(ref int __0, PowerSystem __1)
    {
        if (Own(__1.factory) && AuxConfig.autosetSomevalue_bool.Value)
            FillFuel(Auxilaryfunction.Auxilaryfunction.player, __1.factory, __0,
                AuxConfig.auto_supply_starfuelID.Value, AuxConfig.auto_supply_starfuel.Value);
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(AuxilaryfunctionPatch), nameof(AuxilaryfunctionPatch.NewStationComponentPatch))]
    private static bool NewStation(ref StationComponent __0, PlanetTransport __1)
    {
        StationComponent station = __0;
        if (station == null || !Own(__1.factory)) return false;
        Player player = Auxilaryfunction.Auxilaryfunction.player;
        // Collectors and vein collectors skip this block. Each setting applies only when its named
        // config entry is enabled.
        if (AuxConfig.auto_supply_station.Value && !station.isCollector && !station.isVeinCollector)
        {
            if (BuildTargetValues.IsConfigEnabled("填充飞机数量"))
                station.idleDroneCount += Take(player, 5001, Missing(station.workDroneDatas?.Length ?? 0,
                    station.idleDroneCount, station.workDroneCount, AuxConfig.auto_supply_drone.Value));
            if (BuildTargetValues.IsConfigEnabled("运输机最远路程"))
                station.tripRangeDrones = Math.Cos(AuxConfig.stationdronedist.Value * Math.PI / 180);
            if (BuildTargetValues.IsConfigEnabled("最大充电功率"))
            {
                // The cast truncates the setting before multiplying, so 30 gives 500,010 and 2.5
                // gives 2 * 16,667 = 33,334. Non-stellar stations set above 60 get 1,000,020
                // instead.
                long power = (long)AuxConfig.stationmaxpowerpertick.Value * 16_667L;
                if (AuxConfig.stationmaxpowerpertick.Value > 60f && !station.isStellar) power = 1_000_020L;
                __1.planet.factory.powerSystem.consumerPool[station.pcId].workEnergyPerTick = power;
            }
            // Zero maps to 1. Other values are truncated to tenths and scaled, so 0.25 becomes 2 *
            // 10 = 20.
            if (BuildTargetValues.IsConfigEnabled("运输机起送量"))
                station.deliveryDrones = AuxConfig.DroneStartCarry.Value == 0f ? 1
                    : (int)(AuxConfig.DroneStartCarry.Value * 10f) * 10;
            if (station.isStellar)
            {
                // Passing int.MaxValue as capacity makes the warper fill depend only on the
                // target.
                if (BuildTargetValues.IsConfigEnabled("翘曲填充数量"))
                    station.warperCount += Take(player, 1210, Missing(int.MaxValue, station.warperCount,
                        0, AuxConfig.auto_supply_warp.Value));
                if (BuildTargetValues.IsConfigEnabled("曲速启用路程"))
                    station.warpEnableDist = AuxConfig.stationwarpdist.Value * 40_000.0;
                if (BuildTargetValues.IsConfigEnabled("运输船起送量"))
                    station.deliveryShips = AuxConfig.ShipStartCarry.Value == 0f ? 1
                        : (int)(AuxConfig.ShipStartCarry.Value * 10f) * 10;
                // Ship room is capped at 64 even if workShipDatas is longer.
                if (BuildTargetValues.IsConfigEnabled("填充飞船数量"))
                    station.idleShipCount += Take(player, 5002, Missing(Math.Min(64,
                        station.workShipDatas?.Length ?? 0), station.idleShipCount,
                        station.workShipCount, AuxConfig.auto_supply_ship.Value));
                // Settings above 60 get a fixed 24,000,000,000. Otherwise the value is multiplied
                // by 2,400,000, so 10 gives 24,000,000.
                if (BuildTargetValues.IsConfigEnabled("运输船最远路程"))
                    station.tripRangeShips = AuxConfig.stationshipdist.Value > 60 ? 24_000_000_000L
                        : AuxConfig.stationshipdist.Value * 2_400_000L;
            }
        }
        // Vein collectors are handled outside the block above: their miner's speed becomes the
        // configured value times 1000.
        if (AuxConfig.auto_supply_station.Value && station.isVeinCollector
            && BuildTargetValues.IsConfigEnabled("大型采矿机采矿速率"))
            __1.factory.factorySystem.minerPool[station.minerId].speed = AuxConfig.veincollectorspeed.Value * 1000;
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(AuxilaryfunctionPatch), nameof(AuxilaryfunctionPatch.NewDispenserComponentPatch))]
    private static bool NewDispenser(int __0, PlanetTransport __1)
    {
        if (__0 <= 0 || !Own(__1.factory) || !AuxConfig.autosetCourier_bool.Value
            || !BuildTargetValues.IsConfigEnabled("填充配送机数量")) return false;
        DispenserComponent dispenser = __1.dispenserPool[__0];
        // Courier room is the smaller of the workCourierDatas and orders lengths, so a null array
        // leaves no room.
        if (dispenser != null)
            dispenser.idleCourierCount += Take(Auxilaryfunction.Auxilaryfunction.player, 5003,
                Missing(Math.Min(dispenser.workCourierDatas?.Length ?? 0, dispenser.orders?.Length ?? 0),
                    dispenser.idleCourierCount, dispenser.workCourierCount,
                    AuxConfig.auto_supply_Courier.Value));
        return false;
    }

    /// <summary>
    /// Returns the local planet's factory only when the plugin's player is on it. A null result
    /// stops each bulk fill below.
    /// </summary>
    private static PlanetFactory OwnLocalFactory()
    {
        PlanetFactory factory = AuxConfig.LocalPlanet?.factory;
        return Own(factory) ? factory : null;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(LogisticsService), nameof(LogisticsService.AddCourierToAllStar))]
    private static bool AddCourierToAllStar()
    {
        PlanetFactory factory = OwnLocalFactory();
        if (factory == null || !BuildTargetValues.IsConfigEnabled("填充配送机数量")) return false;
        // Null dispensers and those with id 0 are skipped. Each other dispenser is topped up
        // toward the courier target.
        foreach (DispenserComponent dispenser in factory.transport.dispenserPool)
            if (dispenser != null && dispenser.id > 0)
            {
                int missing = Missing(Math.Min(dispenser.workCourierDatas?.Length ?? 0,
                        dispenser.orders?.Length ?? 0), dispenser.idleCourierCount,
                    dispenser.workCourierCount, AuxConfig.auto_supply_Courier.Value);
                if (missing > 0) dispenser.idleCourierCount += Take(
                    Auxilaryfunction.Auxilaryfunction.player, 5003, missing);
            }
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(LogisticsService), nameof(LogisticsService.AddDroneShipToStation))]
    private static bool AddDroneShipToStation()
    {
        PlanetFactory factory = OwnLocalFactory();
        // Gas planets are skipped. The three flags are read once before the loop.
        if (factory == null || AuxConfig.LocalPlanet.type == EPlanetType.Gas) return false;
        bool drones = BuildTargetValues.IsConfigEnabled("填充飞机数量");
        bool ships = BuildTargetValues.IsConfigEnabled("填充飞船数量");
        bool warps = BuildTargetValues.IsConfigEnabled("翘曲填充数量");
        // Vein collectors are skipped. Ships and warpers go only to stellar stations, using the
        // same room rules as NewStation.
        foreach (StationComponent station in factory.transport.stationPool)
            if (station != null && !station.isVeinCollector)
            {
                if (drones)
                {
                    int missing = Missing(station.workDroneDatas?.Length ?? 0, station.idleDroneCount,
                        station.workDroneCount, AuxConfig.auto_supply_drone.Value);
                    if (missing > 0) station.idleDroneCount += Take(
                        Auxilaryfunction.Auxilaryfunction.player, 5001, missing);
                }
                if (ships && station.isStellar)
                {
                    int missing = Missing(Math.Min(64, station.workShipDatas?.Length ?? 0),
                        station.idleShipCount, station.workShipCount, AuxConfig.auto_supply_ship.Value);
                    if (missing > 0) station.idleShipCount += Take(
                        Auxilaryfunction.Auxilaryfunction.player, 5002, missing);
                }
                if (warps && station.isStellar)
                {
                    int missing = Missing(int.MaxValue, station.warperCount, 0,
                        AuxConfig.auto_supply_warp.Value);
                    if (missing > 0) station.warperCount += Take(
                        Auxilaryfunction.Auxilaryfunction.player, 1210, missing);
                }
            }
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(LogisticsService), nameof(LogisticsService.AddFuelToAllStar))]
    private static bool AddFuelToAllStar()
    {
        PlanetFactory factory = OwnLocalFactory();
        if (factory?.powerSystem == null) return false;
        // Ids start at 1 and stop below genCursor. FillFuel rejects any generator that does not
        // qualify.
        for (int id = 1; id < factory.powerSystem.genCursor; id++)
            FillFuel(Auxilaryfunction.Auxilaryfunction.player, factory, id,
                AuxConfig.auto_supply_starfuelID.Value, AuxConfig.auto_supply_starfuel.Value);
        return false;
    }

    [HarmonyTranspiler, HarmonyPatch(typeof(Auxilaryfunction.Auxilaryfunction), nameof(Auxilaryfunction.Auxilaryfunction.AutoMovetounbuilt))]
    private static IEnumerable<CodeInstruction> AutoMove(IEnumerable<CodeInstruction> instructions)
    {
        var getCount = AccessTools.Method(typeof(StorageComponent), nameof(StorageComponent.GetItemCount), new[] { typeof(int) });
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(getCount))
            {
                // The instance call already leaves the package and then the item id on the stack.
                // That matches PlayerItemCount's parameters, so only the opcode and operand
                // change.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(AuxilaryfunctionFixes), nameof(PlayerItemCount));
                replaced++;
            }
            yield return instruction;
        }
        // Because this is an iterator, this line runs only after Harmony has enumerated every
        // instruction. By then replaced holds the number of rewritten call sites.
        Il.Require(replaced == 2, "Auxilaryfunction AutoMovetounbuilt GetItemCount x2");
    }

    /// <summary>
    /// For the main player's package it returns 1 or 0 from HasItem, so items in hand or in the
    /// delivery package count as present. Any other storage reports its real count.
    /// </summary>
    private static int PlayerItemCount(StorageComponent package, int itemId)
    {
        Player player = GameMain.mainPlayer;
        return player != null && package == player.package ? HasItem(player, itemId) ? 1 : 0
            : package.GetItemCount(itemId);
    }
}
