// Stand-in for the Multifunction add-on (not served): its plug-in, package resizing and the recipe
// toggles with the execute-data helpers the fix calls.
using System;
using System.Collections.Generic;
using BepInEx;

namespace Multifunction_mod
{
    [BepInPlugin("cn.blacksnipe.dsp.Multfuntion_mod", "Multifunction", "4.0.8")]
    public class Multifunction : BaseUnityPlugin
    {
        /// <summary>Set when the recipe data must be read again.</summary>
        public static bool refreshLDB;
    }
}

namespace Multifunction_mod.GameModify
{
    public static class PlayerModify
    {
        /// <summary>Adds or removes rows and columns of the package.</summary>
        public static void OperatePackageSize(Player player, int rownum, int colnum, bool add)
        {
            int sign = add ? 1 : -1;
            player.packageColCount += sign * colnum;
            int rows = player.package.size / Math.Max(1, player.packageColCount) + sign * rownum;
            player.package.size = player.packageColCount * rows;
            Array.Resize(ref player.package.grids, player.package.size);
        }
    }

    public static class RecipeModify
    {
        public static bool recipeModificationsApplied;
        /// <summary>The factories' execute data per recipe id.</summary>
        public static readonly Dictionary<int, RecipeExecuteData> ExecuteData = new Dictionary<int, RecipeExecuteData>();
        static readonly Dictionary<int, int> originalTimes = new Dictionary<int, int>();

        public static RecipeExecuteData GetRecipeExecuteData(RecipeProto recipe) =>
            recipe != null && ExecuteData.TryGetValue(recipe.ID, out RecipeExecuteData data) ? data : null;

        public static void SetRecipeExecuteCycleTime(RecipeExecuteData data, int timeSpend, int? extraTimeSpend = null)
        {
            data.timeSpend = timeSpend;
            if (extraTimeSpend.HasValue) data.extraTimeSpend = extraTimeSpend.Value;
        }

        /// <summary>Scales a cycle's extra time by the ratio of the new cycle to the old, rounding down.</summary>
        public static int ScaleCycleTime(int extraTimeSpend, int oldTimeSpend, int newTimeSpend) =>
            oldTimeSpend <= 0 ? extraTimeSpend : (int)((long)extraTimeSpend * newTimeSpend / oldTimeSpend);

        public static void CaptureRecipeOriginals()
        {
            foreach (RecipeProto recipe in LDB.recipes.dataArray) originalTimes[recipe.ID] = recipe.TimeSpend;
        }

        public static void ApplyRecipeModifications(bool allHandcraft, bool quickProduce)
        {
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                if (allHandcraft) recipe.Handcraft = true;
                recipe.TimeSpend = quickProduce ? 10 : originalTimes[recipe.ID];
            }
            recipeModificationsApplied = allHandcraft || quickProduce;
        }
    }
}
