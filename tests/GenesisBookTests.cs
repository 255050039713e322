/*
 * Checks how factory buildings are upgraded and downgraded, through BuildTool_Upgrade previews and
 * PlayerAction_Build.DoUpgradeObject. Setup builds a world with its own item and recipe tables,
 * and Place puts one building in as an entity and as a prebuild under the same id. Previews runs
 * the tool on a list of object ids. The theory covers items with no Upgrades list, where the
 * downgrade target follows the assembler's recipe type, and the fact covers members of a chain and
 * the upgrade direction.
 */
using System.Linq;
using Xunit;

namespace ModsPatch.Tests
{
    public class GenesisBookTests
    {
        /// <summary>2318/2319 without Upgrades, their targets, 2303-2304-2305 as a chain; recipe 100+t has type t.</summary>
        static PlanetFactory Setup()
        {
            GameData data = World.New();
            LDB.items.dataArray = new[] { 2318, 2319, 2302, 2303, 2304, 2305, 2315, 6230 }.Select(id => new ItemProto { ID = id }).ToArray();
            // Each of the three chain items gets the same Upgrades list, 2303, 2304, 2305, while
            // 2318 and 2319 keep none.
            foreach (int id in new[] { 2303, 2304, 2305 }) LDB.items.Select(id).Upgrades = new[] { 2303, 2304, 2305 };
            // Recipe ids are 100 + type, so recipe 109 has type 9, and Place uses the same rule.
            LDB.recipes.dataArray = new[] { 1, 4, 5, 9, 10, 11, 13 }.Select(t => new RecipeProto { ID = 100 + t, Type = (ERecipeType)t }).ToArray();
            return data.factories[0];
        }

        /// <summary>Entity id with its own assembler (recipe type t, -1 for none) and prebuild id of the same.</summary>
        static void Place(PlanetFactory f, int id, int protoId, int t)
        {
            // A negative type leaves recipe id 0, meaning a building with no recipe, but its
            // recipeType is still cast from t.
            int recipeId = t < 0 ? 0 : 100 + t;
            f.entityPool[id] = new EntityData { id = id, protoId = (short)protoId, assemblerId = id };
            f.factorySystem.assemblerPool[id] = new AssemblerComponent { id = id, recipeId = recipeId, recipeType = (ERecipeType)t };
            f.prebuildPool[id] = new PrebuildData { id = id, protoId = (short)protoId, recipeId = recipeId };
        }

        /// <summary>
        /// Returns the object ids of the previews the tool builds, in order; the tests pass level 1
        /// for upgrades and -1 for downgrades.
        /// </summary>
        static int[] Previews(PlanetFactory f, int level, params int[] objIds)
        {
            var tool = new BuildTool_Upgrade { factory = f, upgradeLevel = level };
            tool.objIds.AddRange(objIds);
            tool.DeterminePreviews();
            return tool.buildPreviews.Select(p => p.objId).ToArray();
        }

        [Theory]
        [InlineData(2318, -1, 2303), InlineData(2318, 4, 2303), InlineData(2318, 9, 2304), InlineData(2318, 10, 2305), InlineData(2318, 5, 0)]
        [InlineData(2319, -1, 2302), InlineData(2319, 1, 2302), InlineData(2319, 11, 6230), InlineData(2319, 13, 2315), InlineData(2319, 4, 0)]
        public void BuildingWithoutUpgradesIsDowngradedByItsRecipeType(int protoId, int recipeType, int target)
        {
            PlanetFactory f = Setup();
            Place(f, 1, protoId, recipeType);
            // Object id -1 is passed next to 1, and both come back as previews when a target
            // exists; with no target the tool previews nothing.
            Assert.Equal(target == 0 ? new int[0] : new[] { 1, -1 }, Previews(f, -1, 1, -1));
            var action = new PlayerAction_Build { factory = f };
            // Downgrades (-1) the entity and then the prebuild. Both succeed exactly when the row
            // names a target, and each reports that target item, or 0.
            Assert.Equal(target != 0, action.DoUpgradeObject(1, 0, -1, out int itemId));
            Assert.Equal(target != 0, action.DoUpgradeObject(-1, 0, -1, out int prebuildItemId));
            Assert.Equal(target == 0 ? protoId : target, f.entityPool[1].protoId);
            Assert.Equal(target == 0 ? protoId : target, f.prebuildPool[1].protoId);
            Assert.Equal(target, itemId);
            Assert.Equal(target, prebuildItemId);
        }

        [Fact]
        public void UpgradesAndItemsWithUpgradesKeepTheGamesAnswer()
        {
            PlanetFactory f = Setup();
            Place(f, 1, 2304, 9);
            Place(f, 2, 2318, 9);
            Place(f, 3, 2303, 4);
            // With level 1 only chain members 1 and 3 are previewed, because 2318 has no Upgrades
            // list and so no upward step.
            Assert.Equal(new[] { 1, 3 }, Previews(f, 1, 1, 2, 3));
            // With level -1 all three are previewed, including 3, the first link of the chain,
            // even though its actual downgrade below fails.
            Assert.Equal(new[] { 1, 2, 3 }, Previews(f, -1, 1, 2, 3));
            var action = new PlayerAction_Build { factory = f };
            Assert.False(action.DoUpgradeObject(2, 0, 1, out _));
            Assert.Equal(2318, f.entityPool[2].protoId);
            Assert.True(action.DoUpgradeObject(1, 0, -1, out int down));
            Assert.Equal(2303, down);
            Assert.False(action.DoUpgradeObject(3, 0, -1, out _));
            Assert.Equal(2303, f.entityPool[3].protoId);
        }
    }
}
