/*
 * Checks how ProductionExtraInfoCalculator fills factory statistics when MoreMegaStructure assigns
 * star slots, through both GameTick and CalculateImmediately. The theory swaps the add-on's static
 * StarMegaStructureType table for its own and restores the old one in finally, since other tests
 * share it.
 */
using System.Linq;
using Xunit;
using Mms = MoreMegaStructure.MoreMegaStructure;

namespace ModsPatch.Tests
{
    public class MoreMegaStructureTests
    {
        /// <summary>
        /// One planet and three stars: type 4 with a sphere, type 4 without, type 2 with one. Only the
        /// first star's slot is the add-on's; the others are reset; the planet's is the game's.
        /// </summary>
        [Theory, InlineData(false), InlineData(true)]
        public void StarSlotsGoToTheAddOnOnlyForAType4Sphere(bool immediately)
        {
            GameData data = World.New();
            data.galaxy.stars = new[] { data.galaxy.stars[0], new StarData { id = 2 }, new StarData { id = 3 } };
            data.dysonSpheres = new[] { new DysonSphere { energyGenCurrentTick = 500 }, null, new DysonSphere { energyGenCurrentTick = 700 } };
            data.factories[0].entityPool[1].id = 1;
            // Four stat entries: index 0 for the one planet, then one per star. Every field starts
            // at 9, so a reset shows up as 0.
            FactoryProductionStat[] stats = Enumerable.Range(0, 4)
                .Select(_ => new FactoryProductionStat { refSpeed = 9, storageCount = 9, detailedStorageCount = 9, transportStorageCount = 9 }).ToArray();
            var calculator = new ProductionExtraInfoCalculator { gameData = data, productionStatistics = new ProductionStatistics { factoryStatPool = stats } };
            int[] types = Mms.StarMegaStructureType;
            Mms.StarMegaStructureType = new[] { 4, 4, 2 };
            try
            {
                if (immediately) calculator.CalculateImmediately();
                else calculator.GameTick(60);
            }
            finally { Mms.StarMegaStructureType = types; }
            long[] Values(FactoryProductionStat s) => new[] { s.refSpeed, s.storageCount, s.detailedStorageCount, s.transportStorageCount };
            // The planet keeps the game's own values. Star 1, type 4 with a sphere, takes its
            // sphere's energyGenCurrentTick of 500 as refSpeed and keeps the other fields.
            Assert.Equal(new long[] { 9, 1, 9, 0 }, Values(stats[0]));
            Assert.Equal(new long[] { 500, 9, 9, 9 }, Values(stats[1]));
            // Star 2 (no sphere) and star 3 (type 2) are cleared to zero.
            Assert.Equal(new long[4], Values(stats[2]));
            Assert.Equal(new long[4], Values(stats[3]));
        }
    }
}
