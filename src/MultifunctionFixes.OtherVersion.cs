/*
 * Replaces parts of the Multifunction add-on: package resizing, recipe tweaks and plant collection
 * during planet reform. Resizing keeps each item at its row and column and refuses any change that
 * would drop a filled or filtered slot or that the screen limits reject. Recipe originals are
 * captured once into recipeOrigins, so ApplyRecipeModifications always restores from them, after
 * which RebuildHandcraftCache recomputes each item's hand-craft recipes and refreshes an open
 * replicator window. A transpiler swaps the reform's plant removal for a wrapper that credits the
 * player when removal alone did not.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using Multifunction_mod.GameModify;
using UnityEngine;

namespace ModsPatch
{
    public static class MultifunctionFixes
    {
        public const string Target = "cn.blacksnipe.dsp.Multfuntion_mod";
        /// <summary>
        /// Keyed by RecipeProto; an entry is written the first time Origin sees a recipe and is
        /// never updated.
        /// </summary>
        private static readonly Dictionary<RecipeProto, RecipeOrigin> recipeOrigins
            = new Dictionary<RecipeProto, RecipeOrigin>();

        private sealed class RecipeOrigin
        {
            public bool Handcraft;
            public int TimeSpend;
            public int CacheTimeSpend;
            public int CacheExtraTimeSpend;
        }

        /// <summary>
        /// Checks the add-on's assembly for a PlanetReformCollectPatch type.
        /// </summary>
        public static bool AlreadyFixed()
        {
            return typeof(Multifunction_mod.Multifunction)
                .Assembly.GetType("Multifunction_mod.Patchs.PlanetReformCollectPatch") != null;
        }

        /// <summary>
        /// Always returns false, so the add-on's OperatePackageSize body never runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerModify), "OperatePackageSize")]
        private static bool OperatePackageSize(Player player, int rownum, int colnum, bool add)
        {
            ResizePackage(player, rownum, colnum, add);
            return false;
        }

        /// <summary>
        /// Example: 60 slots in 10 columns are 6 rows; add with 1 row and 2 columns gives 12
        /// columns by 7 rows, and the item at slot 25 (row 2, column 5) moves to 2 * 12 + 5 = 29.
        /// Columns stay within 10 to 30 and rows at least 1; a false result leaves the package
        /// unchanged.
        /// </summary>
        public static bool ResizePackage(Player target, int rowDelta, int columnDelta, bool add)
        {
            var package = target?.package;
            if (package == null || rowDelta < 0 || columnDelta < 0 || target.packageColCount <= 0)
                return false;
            long oldColumns = target.packageColCount;
            // Rounds up: 55 slots in 10 columns count as 6 rows.
            long oldRows = (package.size + oldColumns - 1L) / oldColumns;
            long columns = Math.Max(10L, Math.Min(30L, oldColumns + (add ? columnDelta : -columnDelta)));
            long rows = Math.Max(1L, oldRows + (add ? rowDelta : -rowDelta));
            if (add)
            {
                int columnLimit;
                if (ScreenLimit("MaxColumnsNow", 0, out columnLimit))
                    columns = Math.Min(columns, Math.Max((int)oldColumns, columnLimit));
                int rowLimit;
                if (ScreenLimit("MaxRowsNow", (int)columns, out rowLimit))
                {
                    rows = Math.Min(rows, Math.Max(oldRows, rowLimit));
                    // rows can exceed rowLimit only when oldRows already did; then a resize that
                    // grows the slot count is refused.
                    if (columns * rows > package.size && rows > rowLimit)
                        return false;
                }
                if (columns == oldColumns && rows == oldRows) return false;
            }
            long total = rows * columns;
            if (total > int.MaxValue) return false;
            // Any non-empty or filtered slot falling outside the new block refuses the whole
            // resize.
            for (int i = 0; i < package.size; i++)
                if (i / oldColumns >= rows || i % oldColumns >= columns)
                    if (package.grids[i].count != 0 || package.grids[i].filter != 0) return false;
            var newGrids = new StorageComponent.GRID[(int)total];
            for (int i = 0; i < package.size; i++)
                if (i / oldColumns < rows && i % oldColumns < columns)
                    newGrids[i / oldColumns * columns + i % oldColumns] = package.grids[i];
            target.packageColCount = (int)columns;
            package.grids = newGrids;
            package.size = (int)total;
            package.ResetOptimizationFlags();
            package.NotifyStorageChange();
            package.NotifyStorageSizeChange();
            return true;
        }

        /// <summary>
        /// Prefers the directly referenced BigInventory.ScreenLimits when Active, else looks
        /// DSPBigInventory.ScreenLimits up by name; a missing type or method, or any exception,
        /// returns false and the caller applies no limit.
        /// </summary>
        private static bool ScreenLimit(string name, int argument, out int limit)
        {
            if (BigInventory.ScreenLimits.Active)
            {
                limit = name == "MaxRowsNow"
                    ? BigInventory.ScreenLimits.MaxRowsNow(argument)
                    : BigInventory.ScreenLimits.MaxColumnsNow();
                return true;
            }
            limit = int.MaxValue;
            try
            {
                var type = AccessTools.TypeByName("DSPBigInventory.ScreenLimits");
                bool hasArgument = name == "MaxRowsNow";
                var method = type == null ? null : type.GetMethod(
                    name, hasArgument ? new Type[] { typeof(int) } : Type.EmptyTypes);
                if (method == null) return false;
                limit = (int)method.Invoke(null, hasArgument ? new object[] { argument } : null);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Without cached execute data the cache time defaults to TimeSpend * 10000 with no extra
        /// time: TimeSpend 60 gives 600000.
        /// </summary>
        private static RecipeOrigin Origin(RecipeProto recipe)
        {
            RecipeOrigin origin;
            if (!recipeOrigins.TryGetValue(recipe, out origin))
            {
                var cacheData = RecipeModify.GetRecipeExecuteData(recipe);
                origin = new RecipeOrigin
                {
                    Handcraft = recipe.Handcraft,
                    TimeSpend = recipe.TimeSpend,
                    CacheTimeSpend = cacheData != null ? cacheData.timeSpend : recipe.TimeSpend * 10000,
                    CacheExtraTimeSpend = cacheData != null ? cacheData.extraTimeSpend : 0
                };
                recipeOrigins.Add(recipe, origin);
            }
            return origin;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RecipeModify), "CaptureRecipeOriginals")]
        private static bool CaptureRecipeOriginals()
        {
            if (LDB.recipes?.dataArray != null)
                foreach (var recipe in LDB.recipes.dataArray) Origin(recipe);
            return false;
        }

        /// <summary>
        /// Returns early when nothing was captured, or when both options are off and nothing was
        /// applied before, since there is nothing to restore. Quick produce sets TimeSpend 10 and
        /// cache time 100000, scaling extra time with ScaleCycleTime; otherwise the captured values
        /// come back.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RecipeModify), "ApplyRecipeModifications")]
        private static bool ApplyRecipeModifications(bool allHandcraft, bool quickProduce)
        {
            if (LDB.recipes?.dataArray == null || recipeOrigins.Count == 0) return false;
            if (!allHandcraft && !quickProduce && !RecipeModify.recipeModificationsApplied) return false;
            RecipeModify.recipeModificationsApplied = allHandcraft || quickProduce;
            foreach (var recipe in LDB.recipes.dataArray)
            {
                var origin = Origin(recipe);
                recipe.Handcraft = allHandcraft || origin.Handcraft;
                recipe.TimeSpend = quickProduce ? 10 : origin.TimeSpend;
                var cacheData = RecipeModify.GetRecipeExecuteData(recipe);
                if (cacheData != null && origin.CacheTimeSpend > 0)
                {
                    int timeSpend = quickProduce ? 100000 : origin.CacheTimeSpend;
                    if (origin.CacheExtraTimeSpend > 0)
                        RecipeModify.SetRecipeExecuteCycleTime(
                            cacheData, timeSpend, quickProduce
                            ? RecipeModify.ScaleCycleTime(origin.CacheExtraTimeSpend, origin.CacheTimeSpend, timeSpend)
                            : origin.CacheExtraTimeSpend);
                    else RecipeModify.SetRecipeExecuteCycleTime(cacheData, timeSpend, null);
                }
            }
            RebuildHandcraftCache();
            return false;
        }

        /// <summary>
        /// Each item's handcrafts lists every hand-craftable recipe producing it; the chosen one is
        /// where the item sits earliest in Results, the first recipe winning ties, but the previous
        /// choice stays if still listed. An open replicator window is then refreshed.
        /// </summary>
        private static void RebuildHandcraftCache()
        {
            foreach (var item in LDB.items.dataArray)
            {
                var original = item.handcraft;
                if (item.handcrafts == null) item.handcrafts = new List<RecipeProto>();
                else item.handcrafts.Clear();
                item.handcraft = null;
                item.handcraftProductCount = 0;
                int earliest = int.MaxValue;
                foreach (var recipe in LDB.recipes.dataArray)
                {
                    if (!recipe.Handcraft) continue;
                    int index = Array.IndexOf(recipe.Results, item.ID);
                    if (index < 0) continue;
                    item.handcrafts.Add(recipe);
                    if (index < earliest)
                    {
                        item.handcraft = recipe;
                        item.handcraftProductCount = recipe.ResultCounts[index];
                        earliest = index;
                    }
                }
                if (original != null && item.handcrafts.Contains(original))
                {
                    item.handcraft = original;
                    item.handcraftProductCount = original.ResultCounts[Array.IndexOf(original.Results, item.ID)];
                }
            }
            var replicator = UIRoot.instance?.uiGame?.replicator;
            if (replicator != null && replicator.active)
            {
                replicator.OnTechUnlocked(0, 0, false);
                replicator.OnSelectedRecipeChange(false);
            }
        }

        /// <summary>
        /// Sets the add-on's refreshLDB flag each time the replicator window opens.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIReplicatorWindow), "_OnOpen")]
        private static void ReplicatorOpen() { Multifunction_mod.Multifunction.refreshLDB = true; }

        /// <summary>
        /// The instance call's stack, factory then id, already matches the static wrapper's
        /// parameters; the opcode becomes call because callvirt cannot target a static method.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(PlanetFactory), "PlanetReformAll")]
        private static IEnumerable<CodeInstruction> BulkReform(IEnumerable<CodeInstruction> instructions)
        {
            var result = new List<CodeInstruction>(instructions);
            var remove = AccessTools.Method(typeof(PlanetFactory), "RemoveVegeWithComponents");
            int count = 0;
            foreach (var instruction in result)
                if (instruction.Calls(remove))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(MultifunctionFixes), "RemoveVegeAndCollect");
                    count++;
                }
            Il.Require(count == 1, "PlanetReformAll RemoveVegeWithComponents");
            return result;
        }

        /// <summary>
        /// protoId is read before removal; the player gets one plant only if the slot was freed and
        /// the collection count for that proto did not change, so a removal that already credited
        /// the player is not counted twice.
        /// </summary>
        private static void RemoveVegeAndCollect(PlanetFactory factory, int id)
        {
            int protoId = id > 0 && id < factory.vegePool.Length && factory.vegePool[id].id == id
                ? factory.vegePool[id].protoId : 0;
            var player = factory.gameData.mainPlayer;
            var collection = player?.vegetableCollection;
            int oldCount = 0;
            int newCount = 0;
            if (collection != null) collection.playerVegeDict.TryGetValue(protoId, out oldCount);
            factory.RemoveVegeWithComponents(id);
            if (collection != null) collection.playerVegeDict.TryGetValue(protoId, out newCount);
            if (protoId > 0 && collection != null && factory.vegePool[id].id == 0 && oldCount == newCount)
                collection.AddVegeToPlayer(protoId, 1);
        }
    }
}
