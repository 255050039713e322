/*
 * Sets up a two-step recipe chain in a fresh world and drives the replicator add-on's queue
 * handlers. Replicator fills slot 0 of the player's package with the raw item and selects the gear
 * recipe. Tasks then reads the forge's queue back as one string for comparison.
 */
using System.Linq;
using DSPReplicatorPlus;
using Xunit;

namespace ModsPatch.Tests
{
    public class ReplicatorPlusTests
    {
        /// <summary>Gear (1) needs two of item 10; part (2) makes item 10, which is handcrafted, from item 30.</summary>
        static UIReplicatorWindow Replicator(int stock)
        {
            GameData data = World.New();
            var part = new RecipeProto { ID = 2, Items = new[] { 30 }, ItemCounts = new[] { 1 }, Results = new[] { 10 }, ResultCounts = new[] { 1 } };
            var gear = new RecipeProto { ID = 1, Items = new[] { 10 }, ItemCounts = new[] { 2 }, Results = new[] { 20 }, ResultCounts = new[] { 1 } };
            LDB.recipes.dataArray = new[] { gear, part };
            LDB.items.dataArray = new[] { new ItemProto { ID = 10, handcraft = part } };
            World.Put(data.mainPlayer.package, 0, 30, stock);
            UIReplicatorWindow replicator = UIRoot.instance.uiGame.replicator;
            replicator.mechaForge.player = data.mainPlayer;
            replicator.selectedRecipe = gear;
            return replicator;
        }

        /// <summary>
        /// Each task prints as recipe x count &gt; parent index, and the gear tasks, which have no
        /// parent, show -1.
        /// </summary>
        static string Tasks(MechaForge forge) => string.Join(" ", forge.tasks.Select(t => t.recipeId + "x" + t.count + ">" + t.parentTaskIndex));

        [Fact]
        public void AddAtHeadPutsNewTasksFirstAndShiftsOldParents()
        {
            MechaForge forge = Replicator(0).mechaForge;
            forge.AddTask(1, 1);
            UI.mechaForgeAddTaskHead(3);
            // Three gears need six parts, which are queued ahead of them with parent 1. The two
            // inserted tasks push the old part's parent from 1 to 3.
            Assert.Equal("2x6>1 1x3>-1 2x2>3 1x1>-1", Tasks(forge));
        }

        [Fact]
        public void MaxButtonsQueueThePredictedCountCapped()
        {
            UIReplicatorWindow replicator = Replicator(500);
            replicator.selectedRecipe = LDB.recipes.Select(2);
            UI.onClickEndMax();
            // Each part uses one of item 30, so a stock of 500 allows exactly 500.
            Assert.Equal("2x500>-1", Tasks(replicator.mechaForge));

            // Put overwrites the slot, so the stock becomes 200000 rather than 200500.
            World.Put(replicator.mechaForge.player.package, 0, 30, 200000);
            UI.onClickHeadMax();
            // The head button inserts at index 0, which moves the earlier 500-part task to index
            // 1.
            Assert.InRange(replicator.mechaForge.tasks[0].count, 99998, 99999);
            Assert.Equal(500, replicator.mechaForge.tasks[1].count);

            // The add-on's own handler: at most 99.
            replicator.isInstantItem = true;
            UI.onClickEndMax();
            Assert.Equal(99, replicator.mechaForge.tasks.Last().count);
            replicator.isInstantItem = false;
            replicator.selectedRecipe = null;
            UI.onClickHeadMax();
            // With no recipe selected, the head button adds nothing, so the three tasks remain.
            Assert.Equal(3, replicator.mechaForge.tasks.Count);
        }
    }
}
