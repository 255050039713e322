/*
 * Checks the planet finder's target matching, vein-group source, item totals, collector counting
 * and distance sort key. Entry builds a list entry around planet data with water 1000 and gas item
 * 1120, taking live vein groups and an optional cache, and G builds one vein group. The distance
 * test sets StarDistance.Positions, a static table, and empties it at the end.
 */
using PlanetFinderMod;
using UnityEngine;
using Xunit;

namespace ModsPatch.Tests
{
    public class PlanetFinderTests
    {
        static VeinGroup G(EVeinType type, long amount, int count = 1) => new VeinGroup { type = type, amount = amount, count = count };

        static PlanetListData Entry(bool scanned, VeinGroup[] live, VeinGroup[] cache = null, EPlanetType type = EPlanetType.Ocean) =>
            new PlanetListData { planetData = new PlanetData { type = type, scanned = scanned, runtimeVeinGroups = live, waterItemId = 1000, gasItems = new[] { 1120 } }, cachedVeinGroups = cache };

        [Theory]
        [InlineData(EPlanetType.Gas, 1120, true)]
        [InlineData(EPlanetType.Gas, 1000, true)]
        [InlineData(EPlanetType.Gas, 1, false)]
        [InlineData(EPlanetType.Ocean, 1, true)]
        [InlineData(EPlanetType.Ocean, 1120, true)]
        [InlineData(EPlanetType.Ocean, 2, false)]
        [InlineData(EPlanetType.Ocean, 1121, false)]
        public void TargetPlanetMatchesFluidsAnywhereAndVeinsOffGasGiants(EPlanetType type, int itemId, bool match)
        {
            World.New();
            // The planet is unscanned with no live groups, so matching reads the cache. Index 0 is
            // an empty group, and the Iron group is the one that counts for item 1.
            var entry = Entry(false, null, new[] { G(0, 0), G(EVeinType.Iron, 50) }, type);
            // Water and gas items match on any planet type. A vein item matches only off a gas
            // giant, so item 1 fails on Gas but passes on Ocean, while items 2 and 1121 never
            // match here.
            Assert.Equal(match, new UIPlanetFinderWindow().IsTargetPlanet(entry, itemId));
        }

        [Fact]
        public void LiveGroupsOnceScannedElseTheCache()
        {
            World.New();
            VeinGroup[] live = { G(0, 0) }, cache = { G(0, 0) };
            var entry = Entry(false, live, cache);
            Assert.True(entry.IsCalculatedOrLoaded());
            // On an unscanned planet the cache counts as loaded and is returned as the same array.
            Assert.Same(cache, entry.VeinGroups());
            entry.planetData.scanned = true;
            Assert.True(entry.IsCalculatedOrLoaded());
            Assert.Same(live, entry.VeinGroups());
            // Unscanned with no cache means nothing is calculated or loaded, and VeinGroups
            // returns null.
            entry = Entry(false, live);
            Assert.False(entry.IsCalculatedOrLoaded());
            Assert.Null(entry.VeinGroups());
        }

        [Fact]
        public void ItemTotalsCountNegativesAsZeroAndSaturate()
        {
            World.New();
            var entry = Entry(true, new[] { G(0, 0), G(EVeinType.Iron, -50, -3), G(EVeinType.Iron, 100, 5), G(EVeinType.Copper, 7) });
            // Only Iron counts for item 1. The group at -50 and -3 adds zero, which leaves 100 and
            // 5.
            Assert.Equal(100, entry.ItemCount(1));
            Assert.Equal(5, entry.ItemCountSketch(1));
            entry.planetData.runtimeVeinGroups = new[] { G(0, 0), G(EVeinType.Iron, long.MaxValue - 10, int.MaxValue - 1), G(EVeinType.Iron, 100, 5) };
            // Sums that pass the type's maximum stop there: MaxValue - 10 plus 100 gives
            // long.MaxValue, and int.MaxValue - 1 plus 5 gives int.MaxValue.
            Assert.Equal(long.MaxValue, entry.ItemCount(1));
            Assert.Equal(int.MaxValue, entry.ItemCountSketch(1));
        }

        [Fact]
        public void CollectorCountTakesLiveCollectorsOfTheCollectedPlanets()
        {
            World.New();
            var factory = new PlanetFactory();
            StationComponent[] pool = factory.transport.stationPool;
            pool[1] = new StationComponent { id = 1, isCollector = true };
            pool[2] = new StationComponent { id = 2 };
            pool[3] = new StationComponent { id = 6, isCollector = true };
            pool[4] = new StationComponent { id = 4, isCollector = true };
            // A slot counts only below the cursor and only if its station id equals the slot
            // index. Slot 1 is a live collector, slot 2 is not a collector, slot 3 holds id 6 and
            // slot 4 sits at the cursor.
            factory.transport.stationCursor = 4;
            var other = new PlanetFactory();
            other.transport.stationPool[1] = new StationComponent { id = 1, isCollector = true };
            other.transport.stationCursor = 2;
            var planets = new[] { new PlanetData { factory = factory }, new PlanetData(), new PlanetData { factory = other } };
            var item = new UIPlanetFinderListItem();
            // A star entry adds up the counts of its planets and skips the one without a factory,
            // giving 1 + 1 = 2; a planet entry counts only its own, 1.
            Assert.Equal(2, item.OrbitalCollectorCount(new PlanetListData { starData = new StarData { planets = planets } }));
            Assert.Equal(1, item.OrbitalCollectorCount(new PlanetListData { planetData = planets[0] }));
        }

        [Fact]
        public void DistanceKeyIsZeroHereOrbitInThisSystemElseLightYears()
        {
            World.New();
            StarDistance.Positions[1] = new Vector3();
            StarDistance.Positions[2] = new Vector3(2.5f, 0, 0);
            StarDistance.Positions[30] = new Vector3(0, 2.375f, 0);
            var star2 = new StarData { id = 2 };
            var window = new UIPlanetFinderWindow();
            PlanetListData Sort(PlanetListData d) { window.SetupDistanceForSort(d, 1); return d; }
            PlanetListData At(int id, int index, StarData star) => new PlanetListData { planetData = new PlanetData { id = id, index = index, star = star } };
            // The player's own planet gets key 0 and no distance text.
            var here = Sort(new PlanetListData { planetData = GameMain.localPlanet });
            Assert.Equal((0, ""), (here.distanceForSort, here.distanceStr));
            var inSystem = Sort(At(102, 1, GameMain.galaxy.stars[0]));
            // A planet of the first star gets the small key 41 and no text.
            Assert.Equal((41, ""), (inSystem.distanceForSort, inSystem.distanceStr));
            var far = Sort(At(203, 2, star2));
            // Star 2 is 2.5 light-years away. The key holds 2500000 for that distance plus 202,
            // and the text shows one decimal.
            Assert.Equal((2500202, "  (2.5ly)"), (far.distanceForSort, far.distanceStr));
            // A nearer star sorts first, whatever its id.
            var starOnly = Sort(new PlanetListData { starData = new StarData { id = 30 } });
            // A distance of 2.375 is shown as 2.4, and the key 2373000 falls below far's 2500202.
            Assert.Equal((2373000, "  (2.4ly)"), (starOnly.distanceForSort, starOnly.distanceStr));
            // The player's star moved: an entry already sorted takes the new distance in key and text.
            StarDistance.Positions[1] = new Vector3(-1f, 0, 0);
            Sort(far);
            // The same entry, sorted again, takes the new 3.5 light-years; one extra light-year
            // adds 1000000 to the key.
            Assert.Equal((3500202, "  (3.5ly)"), (far.distanceForSort, far.distanceStr));
            // Positions is static, so it is emptied for other tests.
            StarDistance.Positions.Clear();
        }
    }
}
