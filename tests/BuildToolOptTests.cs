/*
 * Tests station replacement: ReplaceStation empties the replaced station, LoadState loads the
 * saved state into the new one, and the game's take-backs can run in between, as the Harmony
 * prefix on LoadState simulates. The static IsReplacing and ReplacingGhost flags must be cleared
 * after every replacement, also when it throws. LoadState must refund to the package whatever the
 * new station has no room for, and the overlap lookups scan the tool's collider list.
 */
using System;
using BuildToolOpt;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ModsPatch.Tests
{
    public class BuildToolOptTests
    {
        static BuildTool_Click Tool(GameData data) => new BuildTool_Click { factory = data.factories[0], player = data.mainPlayer };

        /// <summary>A stocked station: 5 idle drones, 3 ships, 7 warpers, 40 of item 1101 (inc 8) and 20 of 1102.</summary>
        static StationComponent Station(PlanetTransport transport, int id)
        {
            // entityId equals id, so the station is found under the same number by entity and by
            // station.
            var station = new StationComponent { id = id, entityId = id, workDroneDatas = new DroneData[10], workShipDatas = new ShipData[10], idleDroneCount = 5, idleShipCount = 3, warperCount = 7 };
            station.storage[0] = new StationStore { itemId = 1101, count = 40, inc = 8 };
            station.storage[1] = new StationStore { itemId = 1102, count = 20 };
            transport.stationPool[id] = station;
            return station;
        }

        static void AssertStocked(StationComponent s) =>
            Assert.Equal((5, 3, 7, 1101, 40, 8, 1102, 20), (s.idleDroneCount, s.idleShipCount, s.warperCount, s.storage[0].itemId, s.storage[0].count, s.storage[0].inc, s.storage[1].itemId, s.storage[1].count));

        static int Held(GameData data, int itemId) => data.mainPlayer.package.GetItemCount(itemId);

        /// <summary>
        /// The prefix must be a static method, so the take-backs it runs are kept in a static
        /// delegate each test sets.
        /// </summary>
        static Action takeBacks;
        static void Midway() => takeBacks();

        [Fact]
        public void ReplaceStationTakesBackOnlyTheReplacedStationAndResetsTheFlags()
        {
            GameData data = World.New();
            PlanetTransport transport = data.factories[0].transport;
            StationComponent replaced = Station(transport, 1), neighbour = Station(transport, 2);
            PlanetTransport other = new PlanetFactory(data, new PlanetData { id = 102 }, 1).transport;
            StationComponent elsewhere = Station(other, 1);
            // Midway, the game takes back the neighbour and the same id on another planet too.
            takeBacks = () => { ReplaceStationLogic.TakeBackItems_Station(transport, 2, true); ReplaceStationLogic.TakeBackItems_Station(other, 1, true); };
            var harmony = new Harmony("tests.midway");
            // Priority.First runs the take-backs before any other prefix on LoadState, between
            // emptying and loading.
            harmony.Patch(AccessTools.Method(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.LoadState)), prefix: new HarmonyMethod(typeof(BuildToolOptTests), nameof(Midway)) { priority = Priority.First });
            try { ReplaceStationLogic.ReplaceStation(Tool(data), 1); }
            finally { harmony.UnpatchAll("tests.midway"); }
            // Emptied without a refund, then loaded back; the others are left as they are.
            foreach (StationComponent s in new[] { replaced, neighbour, elsewhere }) AssertStocked(s);
            // Nothing was refunded: no stock, drones, ships or warpers in the package.
            Assert.Equal((0, 0, 0, 0), (Held(data, 1101), Held(data, 5001), Held(data, 5002), Held(data, 1210)));
            Assert.False(ReplaceStationLogic.IsReplacing || ReplaceStationLogic.ReplacingGhost);
        }

        [Fact]
        public void ThrowingReplacementsLeaveNoFlagsAndNoRecordedStation()
        {
            GameData data = World.New();
            PlanetTransport transport = data.factories[0].transport;
            StationComponent station = Station(transport, 1);
            StationStore[] storage = station.storage;
            // A null storage makes the replacement throw partway through, after it has begun.
            station.storage = null;
            Assert.Throws<NullReferenceException>(() => ReplaceStationLogic.ReplaceStation(Tool(data), 1));
            Assert.False(ReplaceStationLogic.IsReplacing || ReplaceStationLogic.ReplacingGhost);
            // A take-back of the same station in a later replacement is not taken for the one that threw.
            station.storage = storage;
            // The flag is set by hand as a later replacement would, and reset in finally so it
            // does not leak.
            ReplaceStationLogic.IsReplacing = true;
            try { ReplaceStationLogic.TakeBackItems_Station(transport, 1, true); }
            finally { ReplaceStationLogic.IsReplacing = false; }
            AssertStocked(station);

            // Prebuild id 99 lies outside the pool, so the prebuild replacement throws.
            Assert.Throws<IndexOutOfRangeException>(() => ReplaceStationLogic.ReplaceStationPrebuild(Tool(data), 99));
            Assert.False(ReplaceStationLogic.IsReplacing || ReplaceStationLogic.ReplacingGhost);
        }

        [Fact]
        public void LoadStateMergesWorkersAndStockRefundingWhatDoesNotFit()
        {
            GameData data = World.New();
            // Room: drones 20-5 at work, ships 64-4 at work, warpers 50.
            var station = new StationComponent { entityId = 9, workDroneDatas = new DroneData[20], workDroneCount = 5, idleDroneCount = 3, workShipDatas = new ShipData[100], workShipCount = 4, idleShipCount = 2, warperCount = 10, storage = new StationStore[2] };
            station.storage[0].itemId = 1101;
            station.storage[1].itemId = 1102;
            var state = new ReplaceStationLogic.StationState
            {
                energy = 77, droneCount = 15, shipCount = 60, warperCount = 45,
                storage = new[] { new StationStore { itemId = 1101, count = 40, inc = 8 }, new StationStore { itemId = 1102, count = 20, inc = 2 }, new StationStore { itemId = 1103, count = 30, inc = 6 } },
            };
            ReplaceStationLogic.LoadState(station, ref state);
            // Drones 15+3 exceed the room of 15 and refund 3 of 5001; ships 60+2 over 60 refund 2
            // of 5002; warpers 45+10 over 50 refund 5 of 1210.
            Assert.Equal((77L, 15, 60, 50), (station.energy, station.idleDroneCount, station.idleShipCount, station.warperCount));
            Assert.Equal((40, 8, 20, 2), (station.storage[0].count, station.storage[0].inc, station.storage[1].count, station.storage[1].inc));
            // 1103 has no slot in the two-slot storage, so all 30 go to the package; 1101 and 1102
            // go into their matching slots.
            Assert.Equal((3, 2, 5, 30, 0, 0), (Held(data, 5001), Held(data, 5002), Held(data, 1210), Held(data, 1103), Held(data, 1101), Held(data, 1102)));
        }

        [Fact]
        public void OverlapLookupsFindTheFirstStationBeforeTheFirstNull()
        {
            GameData data = World.New();
            PlanetFactory factory = data.factories[0];
            // The shared collider buffer is saved so finally can put it back.
            Collider[] saved = BuildTool._tmp_cols;
            LDB.items.dataArray = new[]
            {
                new ItemProto { ID = 2316, prefabDesc = new PrefabDesc { isStation = true, isVeinCollector = true } },
                new ItemProto { ID = 2317, prefabDesc = new PrefabDesc { isStation = true, isCollectStation = true } },
                new ItemProto { ID = 2103, prefabDesc = new PrefabDesc { isStation = true } },
            };
            // Prebuild 1 is a vein collector, 2 a collect station, 3 and 4 plain stations.
            short[] prebuilds = { 0, 2316, 2317, 2103, 2103 };
            for (int id = 1; id < prebuilds.Length; id++) factory.prebuildPool[id] = new PrebuildData { id = id, protoId = prebuilds[id] };
            // Entity 1 has station id 0, that is, no station.
            for (int id = 1; id <= 4; id++) factory.entityPool[id] = new EntityData { id = id, stationId = id - 1 };
            Collider Hit(EObjectType type, int id)
            {
                var collider = new Collider();
                data.localPlanet.physics.colliders[collider] = new ColliderData { objType = type, objId = id };
                return collider;
            }
            try
            {
                // Entity 1 has no station and prebuilds 1 and 2 are collectors, so the lookups
                // return prebuild 3 and entity 2.
                BuildTool._tmp_cols = new[] { Hit(EObjectType.Entity, 1), Hit(EObjectType.Prebuild, 1), Hit(EObjectType.Prebuild, 2), Hit(EObjectType.Prebuild, 3), Hit(EObjectType.Entity, 2), Hit(EObjectType.Entity, 3), null };
                Assert.Equal((2, 3), (ReplaceStationLogic.GetOverlapStationEntityId(Tool(data)), ReplaceStationLogic.GetOverlapStationPrebuildId(Tool(data))));
                // The null ends the scan before entity 4 and prebuild 4 are reached, so both
                // lookups return 0.
                BuildTool._tmp_cols = new[] { Hit(EObjectType.Entity, 1), Hit(EObjectType.Prebuild, 2), null, Hit(EObjectType.Entity, 4), Hit(EObjectType.Prebuild, 4) };
                Assert.Equal((0, 0), (ReplaceStationLogic.GetOverlapStationEntityId(Tool(data)), ReplaceStationLogic.GetOverlapStationPrebuildId(Tool(data))));
            }
            finally { BuildTool._tmp_cols = saved; }
        }
    }
}
