/*
 * Replaces parts of the Multifunction mod: inventory resizing, recipe handcraft/speed toggles, and
 * plant collection during bulk planet reshaping. ResizePackage rebuilds the player's grid in
 * place, keeps items at their row and column, and refuses any change that would drop an item or
 * filter. Recipe values are snapshotted once into recipeOrigins, so the toggles can apply to those
 * snapshots and restore them, after which every item's handcraft recipe is recomputed.
 * PlanetReformAll is rewritten so each plant removal also credits the player when the removal
 * itself did not.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ModsPatch
{
    public static class MultifunctionFixes
    {
        public const string Target = "cn.blacksnipe.dsp.Multfuntion_mod";

        public static bool AlreadyFixed()
        {
            // Reflection probe: true when the mod's assembly contains a type named
            // Multifunction_mod.Patchs.PlanetReformCollectPatch.
            return typeof(Multifunction_mod.Multifunction).Assembly.GetType("Multifunction_mod.Patchs.PlanetReformCollectPatch") != null;
        }

        [HarmonyPatch(typeof(Multifunction_mod.GameModify.PlayerModify), "OperatePackageSize"), HarmonyPrefix]
        static bool OperatePackageSize(Player player, int rownum, int colnum, bool add)
        {
            // The result of ResizePackage is discarded; the original OperatePackageSize never
            // runs.
            ResizePackage(player, rownum, colnum, add);
            return false;
        }

        public static bool ResizePackage(Player target, int rowDelta, int columnDelta, bool add)
        {
            // Negative deltas, a missing package, or a non-positive column count are refused, and
            // nothing is changed.
            if (target?.package == null || rowDelta < 0 || columnDelta < 0 || target.packageColCount <= 0) return false;
            StorageComponent package = target.package;
            int oldColumns = target.packageColCount;
            // Ceiling division in long: size 75 with 10 columns gives 8 rows, so a partly filled
            // last row still counts.
            long oldRows = (package.size + (long)oldColumns - 1) / oldColumns;
            // Columns always end within 10 to 30. For example, removing 5 from 10 gives 5, which
            // is raised back to 10.
            long columns = Math.Max(ModsPatch.BigInventory.ScreenLimits.NativeMinColumns, Math.Min(
                ModsPatch.BigInventory.ScreenLimits.NativeMaxColumns, oldColumns + (add ? columnDelta : -(long)columnDelta)));
            long rows = Math.Max(1L, oldRows + (add ? rowDelta : -(long)rowDelta));

            // Screen limits are only consulted when growing; shrinking relies on the clamps above
            // and the item check below.
            if (add)
            {
                int maxColumns;
                // The cap is never below the current column count, so a small screen limit cannot
                // shrink the inventory while it grows.
                if (ScreenLimit("MaxColumnsNow", 0, out maxColumns)) columns = Math.Min(columns, Math.Max(oldColumns, maxColumns));
                int maxRows;
                // The row limit is queried for the new column count, so it depends on the width
                // chosen just above.
                if (ScreenLimit("MaxRowsNow", (int)columns, out maxRows))
                {
                    rows = Math.Min(rows, Math.Max(oldRows, maxRows));
                    // If rows still exceed the screen limit (because oldRows already did) and the
                    // total would grow, nothing is changed. For example, oldRows 12 and maxRows 10
                    // keep rows at 12 and return false.
                    if (columns * rows > package.size && rows > maxRows) return false;
                }
                // A request that clamps back to the current shape returns false without touching
                // the storage.
                if (columns == oldColumns && rows == oldRows) return false;
            }

            long requested = rows * columns;
            // The product is computed in long, and shapes beyond int.MaxValue slots are refused.
            if (requested > int.MaxValue) return false;
            // Checks all slots before changing anything: a slot whose old row or column falls
            // outside the new shape and still holds items or a filter cancels the whole resize.
            // For example, going from 12 to 10 columns, index 23 (row 1, column 11) must be empty.
            for (int index = 0; index < package.size; index++)
                if ((index / oldColumns >= rows || index % oldColumns >= columns)
                    && (package.grids[index].count != 0 || package.grids[index].filter != 0)) return false;

            StorageComponent.GRID[] grids = new StorageComponent.GRID[(int)requested];
            // Copies each kept slot to the same row and column. With 10 old and 12 new columns,
            // index 25 (row 2, column 5) moves to 29.
            for (int index = 0; index < package.size; index++)
                if (index / oldColumns < rows && index % oldColumns < columns)
                    grids[index / oldColumns * (int)columns + index % oldColumns] = package.grids[index];

            // The column count, grid array and size are replaced together; the storage is then
            // told to drop cached flags and to raise its change and size events.
            target.packageColCount = (int)columns;
            package.grids = grids;
            package.size = (int)requested;
            package.ResetOptimizationFlags();
            package.NotifyStorageChange();
            package.NotifyStorageSizeChange();
            return true;
        }

        /// <summary>
        /// Gets a screen-fitted limit from this assembly's BigInventory.ScreenLimits when Active,
        /// or otherwise through reflection on DSPBigInventory.ScreenLimits. MaxRowsNow takes the
        /// column count; MaxColumnsNow takes nothing.
        /// </summary>
        static bool ScreenLimit(string name, int argument, out int limit)
        {
            if (ModsPatch.BigInventory.ScreenLimits.Active)
            {
                limit = name == "MaxRowsNow" ? ModsPatch.BigInventory.ScreenLimits.MaxRowsNow(argument) : ModsPatch.BigInventory.ScreenLimits.MaxColumnsNow();
                return true;
            }
            // Assigned before the try so the out value is int.MaxValue on every false path,
            // including a missing type or method and any exception from Invoke or the cast.
            limit = int.MaxValue;
            try
            {
                MethodInfo method = AccessTools.TypeByName("DSPBigInventory.ScreenLimits")?.GetMethod(name, name == "MaxRowsNow" ? new[] { typeof(int) } : Type.EmptyTypes);
                if (method == null) return false;
                limit = (int)method.Invoke(null, name == "MaxRowsNow" ? new object[] { argument } : null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Values a recipe had before any toggle, including its execute-cache cycle times.
        /// </summary>
        sealed class RecipeOrigin
        {
            public bool Handcraft;
            public int TimeSpend;
            public int CacheTimeSpend;
            public int CacheExtraTimeSpend;
        }

        /// <summary>
        /// Keyed by the RecipeProto instance. Entries are added but never removed, so the first
        /// snapshot of a recipe is kept for the life of the process.
        /// </summary>
        static readonly Dictionary<RecipeProto, RecipeOrigin> recipeOrigins = new Dictionary<RecipeProto, RecipeOrigin>();

        static RecipeOrigin Origin(RecipeProto recipe)
        {
            RecipeOrigin origin;
            // Only the first call records values; later calls return that snapshot even if the
            // recipe has changed since, so it must be taken before the first modification.
            if (!recipeOrigins.TryGetValue(recipe, out origin))
            {
                RecipeExecuteData cache = Multifunction_mod.GameModify.RecipeModify.GetRecipeExecuteData(recipe);
                // Without an execute cache, the cycle time defaults to TimeSpend × 10000 (60 gives
                // 600000) and the extra time to 0.
                origin = new RecipeOrigin { Handcraft = recipe.Handcraft, TimeSpend = recipe.TimeSpend,
                    CacheTimeSpend = cache?.timeSpend ?? recipe.TimeSpend * 10000,
                    CacheExtraTimeSpend = cache?.extraTimeSpend ?? 0 };
                recipeOrigins.Add(recipe, origin);
            }
            return origin;
        }

        [HarmonyPatch(typeof(Multifunction_mod.GameModify.RecipeModify), "CaptureRecipeOriginals"), HarmonyPrefix]
        static bool CaptureRecipeOriginals()
        {
            // Snapshots every recipe up front and skips the mod's own capture.
            if (LDB.recipes?.dataArray != null) foreach (RecipeProto recipe in LDB.recipes.dataArray) Origin(recipe);
            return false;
        }

        [HarmonyPatch(typeof(Multifunction_mod.GameModify.RecipeModify), "ApplyRecipeModifications"), HarmonyPrefix]
        static bool ApplyRecipeModifications(bool allHandcraft, bool quickProduce)
        {
            // Nothing is applied until originals exist; the mod's version is always skipped.
            if (LDB.recipes?.dataArray == null || recipeOrigins.Count == 0) return false;
            // With both toggles off and nothing applied before, recipes are left untouched.
            // Turning the toggles off after they were applied falls through and restores the
            // snapshots.
            if (!allHandcraft && !quickProduce && !Multifunction_mod.GameModify.RecipeModify.recipeModificationsApplied) return false;
            Multifunction_mod.GameModify.RecipeModify.recipeModificationsApplied = allHandcraft || quickProduce;

            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                RecipeOrigin origin = Origin(recipe);
                // OR-ing with the snapshot means turning allHandcraft off restores each recipe's
                // own Handcraft value.
                recipe.Handcraft = allHandcraft || origin.Handcraft;
                recipe.TimeSpend = quickProduce ? 10 : origin.TimeSpend;
                RecipeExecuteData cache = Multifunction_mod.GameModify.RecipeModify.GetRecipeExecuteData(recipe);
                if (cache != null && origin.CacheTimeSpend > 0)
                {
                    // Quick production uses 100000 for the cache, matching the 10 set on TimeSpend
                    // under the × 10000 scale used in Origin.
                    int timeSpend = quickProduce ? 100000 : origin.CacheTimeSpend;
                    // Only recipes whose original extra time is positive get it passed on, scaled
                    // by ScaleCycleTime under quick production or restored from the snapshot
                    // otherwise.
                    if (origin.CacheExtraTimeSpend > 0)
                        Multifunction_mod.GameModify.RecipeModify.SetRecipeExecuteCycleTime(cache, timeSpend,
                            quickProduce ? Multifunction_mod.GameModify.RecipeModify.ScaleCycleTime(origin.CacheExtraTimeSpend, origin.CacheTimeSpend, timeSpend)
                                         : origin.CacheExtraTimeSpend);
                    else
                        Multifunction_mod.GameModify.RecipeModify.SetRecipeExecuteCycleTime(cache, timeSpend);
                }
            }

            RebuildHandcraftCache();
            return false;
        }

        static void RebuildHandcraftCache()
        {
            foreach (ItemProto item in LDB.items.dataArray)
            {
                // The current handcraft choice is remembered so a player's selection survives the
                // rebuild when that recipe is still handcraftable.
                RecipeProto previous = item.handcraft;
                if (item.handcrafts == null) item.handcrafts = new List<RecipeProto>();
                else item.handcrafts.Clear();
                item.handcraft = null;
                item.handcraftProductCount = 0;
                int bestIndex = int.MaxValue;
                foreach (RecipeProto recipe in LDB.recipes.dataArray)
                    if (recipe.Handcraft)
                    {
                        int index = Array.IndexOf(recipe.Results, item.ID);
                        if (index >= 0) { item.handcrafts.Add(recipe);
                            // The default is the recipe listing the item earliest in Results, and
                            // strict < keeps the first recipe on ties. For example, A with the
                            // item at index 1 and B at index 0 gives B.
                            if (index < bestIndex) { item.handcraft = recipe; item.handcraftProductCount = recipe.ResultCounts[index]; bestIndex = index; }
                        }
                    }
                // The previous recipe wins back if it is still in the list, with its own result
                // count for this item.
                if (previous != null && item.handcrafts.Contains(previous)) { item.handcraft = previous; item.handcraftProductCount = previous.ResultCounts[Array.IndexOf(previous.Results, item.ID)]; }
            }

            UIReplicatorWindow replicator = UIRoot.instance?.uiGame?.replicator;
            // An open replicator window is refreshed so its recipe list and selection reflect the
            // new handcraft flags.
            if (replicator != null && replicator.active) { replicator.OnTechUnlocked(0, 0, false); replicator.OnSelectedRecipeChange(false); }
        }

        [HarmonyPatch(typeof(UIReplicatorWindow), "_OnOpen"), HarmonyPostfix]
        static void ReplicatorOpen() { Multifunction_mod.Multifunction.refreshLDB = true; }

        /// <summary>
        /// Redirects the single RemoveVegeWithComponents call in PlanetReformAll. The instance
        /// call's (factory, id) stack matches the static helper's parameters, and the opcode is
        /// forced to Call because the original may be Callvirt.
        /// </summary>
        [HarmonyPatch(typeof(PlanetFactory), "PlanetReformAll"), HarmonyTranspiler]
        static IEnumerable<CodeInstruction> BulkReform(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo remove = AccessTools.Method(typeof(PlanetFactory), "RemoveVegeWithComponents");
            int count = 0;
            foreach (CodeInstruction instruction in list)
                if (instruction.Calls(remove)) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = AccessTools.Method(typeof(MultifunctionFixes), "RemoveVegeAndCollect"); count++; }
            Il.Require(count == 1, "PlanetReformAll RemoveVegeWithComponents");
            return list;
        }

        static void RemoveVegeAndCollect(PlanetFactory factory, int id)
        {
            // The plant's protoId is read before removal, because removal clears the slot. Invalid
            // ids, or slots whose id does not match, give 0, and nothing is credited.
            int protoId = id > 0 && id < factory.vegePool.Length && factory.vegePool[id].id == id ? factory.vegePool[id].protoId : 0;
            VegetableCollection collection = factory.gameData.mainPlayer?.vegetableCollection;
            int before = 0, after = 0;
            // TryGetValue leaves 0 for a missing key, so a first-time plant compares 0 with 0.
            collection?.playerVegeDict.TryGetValue(protoId, out before);
            factory.RemoveVegeWithComponents(id);
            collection?.playerVegeDict.TryGetValue(protoId, out after);
            // Adds one plant only when the slot was really cleared and the removal itself did not
            // change the player's count, so a plant is never credited twice.
            if (protoId > 0 && collection != null && factory.vegePool[id].id == 0 && before == after) collection.AddVegeToPlayer(protoId, 1);
        }
    }
}
