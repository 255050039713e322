/*
 * Checks the blueprint building swap reached from the inspector through either of two add-ons'
 * actions: the action opens the item picker with the items related to the clicked building, and a
 * pick rewrites the item, model and recipe of every building with that item. RecipeFits is checked
 * on its own with pairs of building and recipe types.
 */
using System;
using System.Linq;
using CommonAPI.Systems;
using Xunit;

namespace ModsPatch.Tests
{
    public class BlueprintSwapTests
    {
        /// <summary>
        /// A recipe type above 0 makes the item an assembler of that type; upgrades list related
        /// item ids.
        /// </summary>
        static ItemProto Item(int id, int model, int recipeType = 0, params int[] upgrades) => new ItemProto
        {
            ID = id, ModelIndex = model, Upgrades = upgrades,
            prefabDesc = new PrefabDesc { isAssembler = recipeType > 0, assemblerRecipeType = (ERecipeType)recipeType },
        };

        [Theory, InlineData(true), InlineData(false)]
        public void ActionOpensThePickerAndThePickSwapsTheBuildings(bool blueprintTweaks)
        {
            World.New();
            // 7001 is in 2303's Upgrades, 7002 lists 2303 in its own, 2318 shares its family.
            LDB.items.dataArray = new[]
            {
                Item(2303, 1, 4, 2303, 7001), Item(7001, 2), Item(7002, 3, 0, 7002, 2303), Item(2318, 4, 18), Item(2302, 5, 1), Item(1001, 6),
            };
            // Each recipe's type equals its id: 4, 5 and 9.
            LDB.recipes.dataArray = new[] { 4, 5, 9 }.Select(t => new RecipeProto { ID = t, Type = (ERecipeType)t }).ToArray();
            // Two buildings of 2303 with recipes 4 and 5, and one 2302 that the swap must leave
            // alone.
            var buildings = new[]
            {
                new BlueprintBuilding { itemId = 2303, modelIndex = 1, recipeId = 4 },
                new BlueprintBuilding { itemId = 2303, modelIndex = 1, recipeId = 5 },
                new BlueprintBuilding { itemId = 2302, modelIndex = 5, recipeId = 5 },
            };
            var inspector = new UIBlueprintInspector
            {
                blueprint = new BlueprintData { buildings = buildings }, usage = UIBlueprintInspector.EUsage.Paste,
                pasteBuildTool = new BuildTool_BlueprintPaste(),
            };
            Action<int> action = blueprintTweaks ? BlueprintTweaks.UIBlueprintComponentItemPatch.GetAction(inspector)
                : BuildToolOpt.UIBlueprintComponentItem_Patch.GetAction(inspector);

            UIItemPickerExtension.isOpen = false;
            action(2303);
            Assert.True(UIItemPickerExtension.isOpen);
            // 2302 and 1001 are not related to 2303, so they are left out of the picker.
            Assert.Equal(new[] { 2303, 7001, 7002, 2318 }, UIItemPickerExtension.shown.Select(i => i.ID));
            UIItemPickerExtension.Pick(LDB.items.Select(2318));
            // Type 18 keeps the type-4 recipe and clears the type-5 one; other buildings stay.
            Assert.Equal(new[] { "2318 4 4", "2318 4 0", "2302 5 5" }, buildings.Select(b => $"{b.itemId} {b.modelIndex} {b.recipeId}"));
            // A swap resets the paste tool once and refreshes the inspector once.
            Assert.Equal((1, 1), (inspector.pasteBuildTool.resets, inspector.refreshes));

            // Picking the item already placed, or cancelling with null, changes no building and
            // adds no reset or refresh.
            action(2318);
            UIItemPickerExtension.Pick(LDB.items.Select(2318));
            action(2318);
            UIItemPickerExtension.Pick(null);
            Assert.Equal(new[] { "2318 4 4", "2318 4 0", "2302 5 5" }, buildings.Select(b => $"{b.itemId} {b.modelIndex} {b.recipeId}"));
            Assert.Equal((1, 1), (inspector.pasteBuildTool.resets, inspector.refreshes));
        }

        /// <summary>
        /// Each row gives a building type, a recipe type and whether it fits; type 4 fits only
        /// itself here, and each other type fits one listed recipe type and refuses another.
        /// </summary>
        [Theory]
        [InlineData(17, 16, true), InlineData(17, 4, false), InlineData(19, 13, true), InlineData(19, 4, false)]
        [InlineData(18, 9, true), InlineData(18, 5, false), InlineData(12, 15, true), InlineData(12, 1, false)]
        [InlineData(4, 4, true), InlineData(4, 9, false)]
        public void RecipeFitsTheNewAssemblersType(int buildingType, int recipeType, bool fits)
        {
            Assert.Equal(fits, BlueprintBuildingSwap.RecipeFits(buildingType, recipeType));
        }
    }
}
