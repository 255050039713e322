/*
 * Checks Multifunction's package resizing, its recipe toggles, the replicator refresh and bulk
 * reform. Resize calls PlayerModify.OperatePackageSize and compares the resulting column count and
 * package size. The screen-limit tests steer the cap through ScreenLimits or through a type built
 * at run time. The recipe test records recipe originals before applying and restoring
 * modifications, and the reform test adds a Harmony prefix to check that each removed plant is
 * credited once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using ModsPatch.BigInventory;
using Multifunction_mod;
using Multifunction_mod.GameModify;
using Xunit;

namespace ModsPatch.Tests
{
    public class MultifunctionTests
    {
        static void Resize(Player player, int rows, int columns, bool add, int expectColumns, int expectSize)
        {
            PlayerModify.OperatePackageSize(player, rows, columns, add);
            Assert.Equal((expectColumns, expectSize), (player.packageColCount, player.package.size));
        }

        [Fact]
        public void PackageResizeKeepsRowAndColumnAndRefusesCuttingOff()
        {
            // Ten columns and 100 grids make 10 rows, so grid 25 is row 2, column 5, and grid 99
            // is row 9, column 9.
            Player player = World.Player(10, 100);
            World.Put(player.package, 25, 1101, 7);
            player.package.grids[99].filter = 1102;
            // Adding 2 rows and 2 columns gives 12 by 12. Items keep their row and column, so grid
            // 25 moves to 29 and grid 99 moves to 117.
            Resize(player, 2, 2, true, 12, 144);
            Assert.Equal(7, player.package.grids[2 * 12 + 5].count);
            Assert.Equal(1102, player.package.grids[9 * 12 + 9].filter);
            // Row 9 holds a filter, column 11 an item: neither shrink happens.
            Resize(player, 3, 0, false, 12, 144);
            World.Put(player.package, 11, 1101, 1);
            Resize(player, 0, 1, false, 12, 144);
            player.package.grids[117].filter = 0;
            player.package.grids[11] = default;
            // 12 - 5 columns is held at 10.
            Resize(player, 3, 5, false, 10, 90);
            // The shrink to 9 rows of 10 puts the item back at row 2, column 5, which is grid 25
            // again.
            Assert.Equal(7, player.package.grids[25].count);
            // Adding 40 columns stops at 30, with the 9 rows kept: 270 grids.
            Resize(player, 0, 40, true, 30, 270);
        }

        [Fact]
        public void GrowthIsCappedByOurScreenLimits()
        {
            Player player = World.Player(10, 100);
            // 11 columns; 8 rows, fewer than the package has already.
            ScreenLimits.OverrideUnitsWidth = 88 + 11 * 50;
            ScreenLimits.OverrideUnitsHeight = 126 + 8 * 50;
            try
            {
                // A row cap below the current 10 leaves the package unchanged, columns included.
                Resize(player, 0, 2, true, 10, 100);
                ScreenLimits.OverrideUnitsHeight = 126 + 11 * 50;
                // With 11 rows allowed, adding 5 rows and 5 columns stops at 11 by 11, which is
                // 121 grids.
                Resize(player, 5, 5, true, 11, 121);
            }
            finally { ScreenLimits.OverrideUnitsWidth = ScreenLimits.OverrideUnitsHeight = 0; }
        }

        [Fact]
        public void WithoutOurModuleTheAddOnsScreenLimitsOrNoneApply()
        {
            ScreenLimits.Active = false;
            try
            {
                // With ScreenLimits inactive and no add-on type defined yet, nothing below 30 caps
                // the growth: 15 columns by 40 rows, 600 grids.
                Resize(World.Player(10, 100), 30, 5, true, 15, 600);
                DefineAddOnScreenLimits(12, 11);
                // Once the run-time type exists, its 12 columns and 11 rows cap the growth at 132
                // grids.
                Resize(World.Player(10, 100), 5, 5, true, 12, 132);
            }
            finally { ScreenLimits.Active = true; }
        }

        /// <summary>A DSPBigInventory.ScreenLimits as a BigInventory build with these fixes has it, found only by name.</summary>
        static void DefineAddOnScreenLimits(int columns, int rows)
        {
            // An assembly built with AssemblyBuilderAccess.Run cannot be unloaded, so the type
            // stays for the rest of the process.
            TypeBuilder type = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("BigInventoryFixed"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("BigInventoryFixed")
                .DefineType("DSPBigInventory.ScreenLimits", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            // MaxColumnsNow takes no argument and MaxRowsNow takes one int. Each returns its fixed
            // number, loaded with ldc.i4 and then returned.
            foreach (var (name, parameters, value) in new[] { ("MaxColumnsNow", Type.EmptyTypes, columns), ("MaxRowsNow", new[] { typeof(int) }, rows) })
            {
                ILGenerator il = type.DefineMethod(name, MethodAttributes.Public | MethodAttributes.Static, typeof(int), parameters).GetILGenerator();
                il.Emit(OpCodes.Ldc_I4, value);
                il.Emit(OpCodes.Ret);
            }
            // CreateType finishes the type so that it can be found by name.
            type.CreateType();
        }

        [Fact]
        public void RecipeTogglesApplyAndRestoreAndRebuildHandcrafts()
        {
            World.New();
            var a = new RecipeProto { ID = 9001, TimeSpend = 60, Results = new[] { 1, 2 }, ResultCounts = new[] { 1, 2 } };
            var b = new RecipeProto { ID = 9002, Handcraft = true, TimeSpend = 120, Results = new[] { 2 }, ResultCounts = new[] { 3 } };
            ItemProto one = new ItemProto { ID = 1 }, two = new ItemProto { ID = 2 };
            LDB.recipes.dataArray = new[] { a, b };
            LDB.items.dataArray = new[] { one, two };
            // An execute-data cache for a, at 600000 and 300000, lets the test see it scaled along
            // with the recipe time.
            var cache = new RecipeExecuteData { timeSpend = 600000, extraTimeSpend = 300000 };
            RecipeModify.ExecuteData[a.ID] = cache;
            UIReplicatorWindow replicator = UIRoot.instance.uiGame.replicator;
            replicator.active = true;

            RecipeModify.CaptureRecipeOriginals();
            // With both toggles on, every recipe becomes handcraftable and each time is set to 10.
            // The cache scales by 10 / 60, so 600000 becomes 100000 and 300000 becomes 50000.
            RecipeModify.ApplyRecipeModifications(true, true);
            Assert.Equal((true, 10, true, 10), (a.Handcraft, a.TimeSpend, b.Handcraft, b.TimeSpend));
            Assert.Equal((100000, 50000), (cache.timeSpend, cache.extraTimeSpend));
            Assert.Equal(new[] { a }, one.handcrafts);
            Assert.Equal(new[] { a, b }, two.handcrafts);
            // b lists item 2 earlier in its results than a does.
            Assert.Equal((b, 3), (two.handcraft, two.handcraftProductCount));
            // The open replicator window is refreshed after the change.
            Assert.True(replicator.refreshes > 0);

            two.handcraft = a;
            // Turning only the time toggle off restores the times and the cache. The handcraft set
            // to a by hand is kept, and its product count is read from a's results: 2.
            RecipeModify.ApplyRecipeModifications(true, false);
            Assert.Equal((a, 2), (two.handcraft, two.handcraftProductCount));
            Assert.Equal((60, 120, 600000, 300000), (a.TimeSpend, b.TimeSpend, cache.timeSpend, cache.extraTimeSpend));

            // With both toggles off, each recipe gets back its own Handcraft. Item 1 loses its
            // only handcraft, and item 2 goes back to b with 3.
            RecipeModify.ApplyRecipeModifications(false, false);
            Assert.Equal((false, true), (a.Handcraft, b.Handcraft));
            Assert.Equal(((RecipeProto)null, 0), (one.handcraft, one.handcraftProductCount));
            Assert.Empty(one.handcrafts);
            Assert.Equal((b, 3), (two.handcraft, two.handcraftProductCount));
            Assert.False(RecipeModify.recipeModificationsApplied);
            // ExecuteData is static, so the entry is removed for later tests.
            RecipeModify.ExecuteData.Remove(a.ID);
        }

        [Fact]
        public void OpeningTheReplicatorAsksForFreshRecipeData()
        {
            World.New();
            Multifunction.refreshLDB = false;
            // Opening the replicator sets the static refreshLDB flag, which is reset afterwards
            // for other tests.
            UIRoot.instance.uiGame.replicator._OnOpen();
            Assert.True(Multifunction.refreshLDB);
            Multifunction.refreshLDB = false;
        }

        [Fact]
        public void BulkReformCreditsEachRemovedPlantOnce()
        {
            PlanetFactory factory = World.New().factories[0];
            Dictionary<int, int> collected = GameMain.mainPlayer.vegetableCollection.playerVegeDict;
            void Plant(params short[] protoIds) { foreach (short id in protoIds) factory.AddVegeData(new VegeData { protoId = id }); }
            Plant(7, 7, 8);
            // Reforming the whole planet removes each plant and credits its proto: two 7s and one
            // 8.
            factory.PlanetReformAll(1, 0);
            Assert.Equal(new Dictionary<int, int> { [7] = 2, [8] = 1 }, collected);
            Assert.All(factory.vegePool, v => Assert.Equal(0, v.id));

            // A removal that credits the player itself is not credited again.
            var harmony = new Harmony("test.removal.credits");
            harmony.Patch(AccessTools.Method(typeof(PlanetFactory), nameof(PlanetFactory.RemoveVegeWithComponents)),
                prefix: new HarmonyMethod(typeof(MultifunctionTests), nameof(CreditOnRemoval)));
            try
            {
                Plant(9);
                // With the prefix already crediting each removal, the one proto-9 plant is counted
                // once, not twice.
                factory.PlanetReformAll(1, 0);
                Assert.Equal(1, collected[9]);
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        /// <summary>
        /// Harmony binds __instance to the factory and id to the removal's argument of that name.
        /// Returning void lets the removal itself still run.
        /// </summary>
        static void CreditOnRemoval(PlanetFactory __instance, int id) =>
            __instance.gameData.mainPlayer.vegetableCollection.AddVegeToPlayer(__instance.vegePool[id].protoId);
    }
}
