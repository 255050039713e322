/*
 * Drives the add-on's patches for new buildings and its logistics fill commands against a test
 * world, then checks counts in the buildings and in the player's packages. New switches every
 * named setting in the static BuildTargetValues.Enabled table on or off, and Dispose clears that
 * table so it does not carry over. The other helpers place a delivery-package item, a station, a
 * generator or a dispenser straight into a planet's pools, and each test calls the patch the game
 * would call after that placement.
 */
using System;
using Auxilaryfunction;
using Auxilaryfunction.Models;
using Auxilaryfunction.Services;
using Xunit;
using Main = Auxilaryfunction.Auxilaryfunction;

namespace ModsPatch.Tests
{
    public class AuxilaryfunctionTests : IDisposable
    {
        /// <summary>
        /// The settings table is static, so it is cleared after each test.
        /// </summary>
        public void Dispose() => BuildTargetValues.Enabled.Clear();

        /// <summary>
        /// The keys are used as they stand; New gives each the same on/off value.
        /// </summary>
        static readonly string[] Settings = { "填充飞机数量", "运输机最远路程", "最大充电功率", "运输机起送量", "翘曲填充数量", "曲速启用路程", "运输船起送量", "填充飞船数量", "运输船最远路程", "大型采矿机采矿速率", "填充配送机数量" };

        /// <summary>A world whose player the add-on tracks, fuel item 1803, every setting on or off.</summary>
        static GameData New(bool enabled = true)
        {
            GameData data = World.New();
            // Fuel type 4 matches the default mask 4 in Generator, so item 1803 counts as fuel for
            // those generators.
            LDB.items.dataArray = new[] { new ItemProto { ID = 1803, HeatValue = 1, FuelType = 4 } };
            BuildTargetValues.Enabled.Clear();
            foreach (string name in Settings) BuildTargetValues.Enabled[name] = enabled;
            return data;
        }

        /// <summary>Puts count of the item into the first slot of an unlocked one-column delivery package.</summary>
        static void Deliver(Player player, int itemId, int count)
        {
            player.deliveryPackage.unlocked = true;
            player.deliveryPackage.colCount = 1;
            // With colCount 1, grid 0 is in the single active column.
            player.deliveryPackage.grids[0] = new DeliveryPackage.GRID { itemId = itemId, count = count };
        }

        static StationComponent Station(PlanetTransport transport, int id, bool stellar = true)
        {
            // pcId 1 ties the station to power consumer 1, whose workEnergyPerTick the tests read.
            var station = new StationComponent { id = id, pcId = 1, isStellar = stellar, workDroneDatas = new DroneData[50], workShipDatas = new ShipData[100] };
            transport.stationPool[id] = station;
            return station;
        }

        static int Generator(PowerSystem power, short mask = 4, short fuelId = 0, short fuelCount = 0)
        {
            // The cursor slot is filled and returned, then the cursor moves on, so each call gets
            // its own slot.
            power.genPool[power.genCursor] = new PowerGeneratorComponent { id = power.genCursor, fuelMask = mask, fuelId = fuelId, fuelCount = fuelCount };
            return power.genCursor++;
        }

        static void Dispenser(PlanetTransport transport, int id, int idle = 0) =>
            transport.dispenserPool[id] = new DispenserComponent { id = id, workCourierDatas = new CourierData[20], orders = new DeliveryLogisticOrder[20], idleCourierCount = idle };

        [Fact]
        public void NewBuildingsAreFilledFromThePlayersPackagesOnItsOwnFactoryOnly()
        {
            GameData data = New();
            // The second factory is for planet 102, not the player's, and its buildings must stay
            // untouched.
            PlanetFactory here = data.factories[0], there = new PlanetFactory(data, new PlanetData { id = 102 }, 1);
            StorageComponent package = data.mainPlayer.package;
            // Package: two 1803, 100 of 5001, 100 of 1210, four 5003; the delivery package adds
            // one 1803.
            World.Put(package, 0, 1803, 2);
            World.Put(package, 1, 5001, 100);
            World.Put(package, 2, 1210, 100);
            World.Put(package, 3, 5003, 4);
            Deliver(data.mainPlayer, 1803, 1);
            foreach (PlanetFactory factory in new[] { here, there })
            {
                int gen = Generator(factory.powerSystem);
                AuxilaryfunctionPatch.NewGeneratorComponentPatch(ref gen, factory.powerSystem);
                StationComponent made = Station(factory.transport, 1);
                AuxilaryfunctionPatch.NewStationComponentPatch(ref made, factory.transport);
                Dispenser(factory.transport, 1);
                AuxilaryfunctionPatch.NewDispenserComponentPatch(1, factory.transport);
            }
            // Fuel target 4, two rods in the package and one in the delivery package.
            Assert.Equal((1803, 3), (here.powerSystem.genPool[1].fuelId, here.powerSystem.genPool[1].fuelCount));
            StationComponent s = here.transport.stationPool[1];
            // Ten drones take 5001 from 100 to 90 and twenty warpers take 1210 from 100 to 80;
            // there is no 5002 in the package, so no ships are added.
            Assert.Equal((10, 0, 20), (s.idleDroneCount, s.idleShipCount, s.warperCount));
            // The drone range is rounded to nine places so floating-point error in the computed
            // value does not fail the comparison.
            Assert.Equal((-1.0, 500010L, 10, 100), (Math.Round(s.tripRangeDrones, 9), here.powerSystem.consumerPool[1].workEnergyPerTick, s.deliveryDrones, s.deliveryShips));
            Assert.Equal((480000.0, 24000000000L), (s.warpEnableDist, s.tripRangeShips));
            // All four 5003 from the package go into the dispenser.
            Assert.Equal(4, here.transport.dispenserPool[1].idleCourierCount);
            // The 1803 count adds package and delivery package, both drained by the three rods
            // that went into the generator.
            Assert.Equal((0, 90, 80, 0), (package.GetItemCount(1803) + data.mainPlayer.deliveryPackage.grids[0].count, package.GetItemCount(5001), package.GetItemCount(1210), package.GetItemCount(5003)));
            s = there.transport.stationPool[1];
            Assert.Equal((0, 0, 0, 0.0, 0), (there.powerSystem.genPool[1].fuelCount, s.idleDroneCount, s.warperCount, s.tripRangeDrones, there.transport.dispenserPool[1].idleCourierCount));
        }

        [Fact]
        public void NewStationSetsOnlyEnabledEntriesAndSkipsCollectors()
        {
            // All settings are off for the first station, then switched on before the collector
            // and the vein collector.
            GameData data = New(enabled: false);
            PlanetTransport transport = data.factories[0].transport;
            World.Put(data.mainPlayer.package, 0, 5001, 100);
            StationComponent off = Station(transport, 1), collector = Station(transport, 2), vein = Station(transport, 3, stellar: false);
            collector.isCollector = true;
            vein.isVeinCollector = true;
            // minerId 1 ties the vein collector to miner 1, whose speed must stay 10000.
            vein.minerId = 1;
            AuxilaryfunctionPatch.NewStationComponentPatch(ref off, transport);
            foreach (string name in Settings) BuildTargetValues.Enabled[name] = true;
            AuxilaryfunctionPatch.NewStationComponentPatch(ref collector, transport);
            AuxilaryfunctionPatch.NewStationComponentPatch(ref vein, transport);
            foreach (StationComponent s in new[] { off, collector, vein })
                Assert.Equal((0, 0.0, 0, 0.0), (s.idleDroneCount, s.tripRangeDrones, s.deliveryDrones, s.warpEnableDist));
            Assert.Equal(0, data.factories[0].powerSystem.consumerPool[1].workEnergyPerTick);
            Assert.Equal(10000, data.factories[0].factorySystem.minerPool[1].speed);
            // Nothing was taken from the package, so no drones were added.
            Assert.Equal(100, data.mainPlayer.package.GetItemCount(5001));
        }

        [Fact]
        public void FillAllTopsUpEveryDispenserStationAndGeneratorBurningTheItem()
        {
            GameData data = New();
            PlanetFactory factory = data.factories[0];
            StorageComponent package = data.mainPlayer.package;
            int[] items = { 5003, 5001, 5002, 1210, 1803 };
            for (int i = 0; i < items.Length; i++) World.Put(package, i, items[i], 100);
            Dispenser(factory.transport, 1, idle: 3);
            Dispenser(factory.transport, 2);
            StationComponent ils = Station(factory.transport, 1), pls = Station(factory.transport, 2, stellar: false);
            ils.idleDroneCount = 4;
            // Only the first generator burns 1803 with a matching mask; the second has mask 1 and
            // the third burns 1804.
            int burning = Generator(factory.powerSystem, fuelId: 1803, fuelCount: 1);
            int otherMask = Generator(factory.powerSystem, mask: 1), otherFuel = Generator(factory.powerSystem, fuelId: 1804, fuelCount: 1);

            // On a gas planet the drone and ship fill leaves the station as it was.
            data.localPlanet.type = EPlanetType.Gas;
            LogisticsService.AddDroneShipToStation();
            Assert.Equal((4, 0, 0), (ils.idleDroneCount, ils.idleShipCount, ils.warperCount));
            data.localPlanet.type = EPlanetType.Desert;

            // Dispensers rise from 3 and 0 to 10, taking 17 of 5003 (100 to 83); drones go 4 to 10
            // and 0 to 10, taking 16 of 5001 (84).
            LogisticsService.AddCourierToAllStar();
            LogisticsService.AddDroneShipToStation();
            LogisticsService.AddFuelToAllStar();
            Assert.Equal((10, 10), (factory.transport.dispenserPool[1].idleCourierCount, factory.transport.dispenserPool[2].idleCourierCount));
            // Only the stellar station takes ships and warpers: five 5002 (95) and twenty 1210
            // (80).
            Assert.Equal((10, 5, 20, 10, 0, 0), (ils.idleDroneCount, ils.idleShipCount, ils.warperCount, pls.idleDroneCount, pls.idleShipCount, pls.warperCount));
            PowerGeneratorComponent[] gens = factory.powerSystem.genPool;
            // The burning generator goes from 1 to 4 rods, taking three of 1803 (97).
            Assert.Equal((4, 0, 1804), (gens[burning].fuelCount, gens[otherMask].fuelCount, gens[otherFuel].fuelId));
            Assert.Equal((83, 84, 95, 80, 97), (package.GetItemCount(5003), package.GetItemCount(5001), package.GetItemCount(5002), package.GetItemCount(1210), package.GetItemCount(1803)));
        }

        [Fact]
        public void AutoMoveSeesTheItemInHandOrInAnActiveDeliverySlot()
        {
            GameData data = New(enabled: false);
            Player player = data.mainPlayer;
            data.factories[0].prebuildPool[1] = new PrebuildData { id = 1, protoId = 2101 };
            // The target is static, so it is reset before the first check.
            Main.autoMoveTargetId = 0;
            player.inhandItemId = 2101;
            player.inhandItemCount = 1;
            // The held item 2101 matches prebuild 1, which becomes the target.
            Main.AutoMovetounbuilt();
            Assert.Equal(1, Main.autoMoveTargetId);
            // The target is kept while the item sits in an active delivery slot, dropped once that column is locked.
            player.inhandItemCount = 0;
            Deliver(player, 2101, 1);
            Main.AutoMovetounbuilt();
            Assert.Equal(1, Main.autoMoveTargetId);
            player.deliveryPackage.colCount = 0;
            Main.AutoMovetounbuilt();
            Assert.Equal(0, Main.autoMoveTargetId);
        }
    }
}
