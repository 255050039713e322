/*
 * Lets the buildings with proto ids 2318 and 2319 be downgraded although they have no Upgrades
 * list, choosing the result by the recipe type of the object under the tool. Transpilers rewrite
 * BuildTool_Upgrade.DeterminePreviews and PlayerAction_Build.DoUpgradeObject so that their item
 * lookups, Upgrades.Length reads, canUpgrade checks and GetUpgradeItem calls go through the
 * helpers here. In the preview, CaptureItemProto stores the object id before
 * EffectiveUpgradeLength reads it, so the two must run in that order for the same object. Any
 * other item, and any upgrade, keeps the game's own answer.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace ModsPatch
{
    public static class GenesisBookFixes
    {
        public const string Target = "org.LoShin.GenesisBook";
        /// <summary>
        /// This holds the last object id passed through CaptureItemProto, and it is the only state
        /// EffectiveUpgradeLength shares with the preview.
        /// </summary>
        private static int previewObjId;
        /// <summary>
        /// This always returns false, so these patches are always applied.
        /// </summary>
        public static bool AlreadyFixed() { return false; }

        /// <summary>
        /// Maps a proto id and a recipe type to the proto to downgrade into, where 0 means no
        /// downgrade. Example: 2318 with type 9 gives 2304, and 2318 with type 5 gives 0.
        /// </summary>
        public static int DowngradeTarget(int protoId, int recipeType)
        {
            if (protoId == 2318)
            {
                switch (recipeType)
                {
                    case 0:
                    case 4: return 2303;
                    case 9: return 2304;
                    case 10: return 2305;
                    default: return 0;
                }
            }
            if (protoId == 2319)
            {
                switch (recipeType)
                {
                    case 0:
                    case 1: return 2302;
                    case 11: return 6230;
                    case 13: return 2315;
                    default: return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// A positive objId is an entity and a negative one is a prebuild, so -7 reads
        /// prebuildPool[7]. A missing factory, pool or slot, a stale slot, or no recipe all return
        /// 0, which DowngradeTarget treats like its first case.
        /// </summary>
        static int ObjectRecipeType(PlanetFactory factory, int objId)
        {
            if (factory == null || objId == 0) return 0;
            int recipeId = 0, recipeType = 0;
            if (objId > 0)
            {
                if (factory.entityPool == null || objId >= factory.entityPool.Length || factory.entityPool[objId].id != objId)
                    return 0;
                int assemblerId = factory.entityPool[objId].assemblerId;
                if (assemblerId <= 0 || factory.factorySystem?.assemblerPool == null || assemblerId >= factory.factorySystem.assemblerPool.Length)
                    return 0;
                ref AssemblerComponent assembler = ref factory.factorySystem.assemblerPool[assemblerId];
                recipeId = assembler.recipeId;
                // The assembler's stored type is used only when the recipe id is not found in
                // LDB.recipes. Prebuilds have no such fallback, so they yield 0.
                recipeType = recipeId > 0 ? (int)assembler.recipeType : 0;
            }
            else
            {
                int prebuildId = -objId;
                if (factory.prebuildPool == null || prebuildId >= factory.prebuildPool.Length || factory.prebuildPool[prebuildId].id != prebuildId)
                    return 0;
                recipeId = factory.prebuildPool[prebuildId].recipeId;
            }
            if (recipeId <= 0) return 0;
            RecipeProto recipe = LDB.recipes?.Select(recipeId);
            return recipe == null ? recipeType : (int)recipe.Type;
        }

        static int DowngradeTarget(PlanetFactory factory, int objId, int protoId)
        {
            if (protoId != 2318 && protoId != 2319) return 0;
            return DowngradeTarget(protoId, ObjectRecipeType(factory, objId));
        }

        // Remembers the object being previewed so the upgrade-length check can look up its recipe.
        static ItemProto CaptureItemProto(BuildTool tool, int objId)
        {
            // This stands in for the GetItemProto call and takes the tool and id off the stack in
            // the same order. The recorded id is therefore always that of the most recent lookup.
            previewObjId = objId;
            return tool.GetItemProto(objId);
        }

        /// <summary>
        /// Replaces an Upgrades.Length read. A non-empty list gives its real length. Otherwise it
        /// reports 1, but only when the tool has a negative upgradeLevel and the previewed object
        /// has a downgrade target.
        /// </summary>
        static int EffectiveUpgradeLength(ItemProto item, BuildTool_Upgrade tool)
        {
            if (item == null) return 0;
            if (item.Upgrades != null && item.Upgrades.Length > 0) return item.Upgrades.Length;
            return tool != null && tool.upgradeLevel < 0 && DowngradeTarget(tool.factory, previewObjId, item.ID) != 0 ? 1 : 0;
        }

        /// <summary>
        /// Replaces the canUpgrade getter. An item without canUpgrade passes only for a negative
        /// upgrade on an object that has a downgrade target.
        /// </summary>
        static bool CanUpgrade(ItemProto item, PlayerAction_Build actionBuild, int objId, int upgrade)
        {
            if (item == null) return false;
            if (item.canUpgrade) return true;
            return upgrade < 0 && actionBuild != null && DowngradeTarget(actionBuild.factory, objId, item.ID) != 0;
        }

        static ItemProto ResolveUpgradeItem(ItemProto item, GameHistoryData history, int upgrade, PlayerAction_Build actionBuild, int objId)
        {
            // Only a downgrade of an item with no Upgrades list is redirected, and only when the
            // target proto exists in LDB.items. Everything else goes to GetUpgradeItem.
            if (item != null && upgrade < 0 && (item.Upgrades == null || item.Upgrades.Length == 0) && actionBuild != null)
            {
                int targetProto = DowngradeTarget(actionBuild.factory, objId, item.ID);
                if (targetProto != 0)
                {
                    ItemProto target = LDB.items?.Select(targetProto);
                    if (target != null) return target;
                }
            }
            return item.GetUpgradeItem(history, upgrade);
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(BuildTool_Upgrade), nameof(BuildTool_Upgrade.DeterminePreviews))]
        static IEnumerable<CodeInstruction> DeterminePreviews(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var getItem = AccessTools.Method(typeof(BuildTool), nameof(BuildTool.GetItemProto), new Type[] { typeof(int) });
            var upgradesField = AccessTools.Field(typeof(ItemProto), nameof(ItemProto.Upgrades));
            var capture = AccessTools.Method(typeof(GenesisBookFixes), nameof(CaptureItemProto));
            var effective = AccessTools.Method(typeof(GenesisBookFixes), nameof(EffectiveUpgradeLength));
            int getItemSites = 0, upgradeSites = 0;
            for (int i = 0; i < code.Count; i++)
            {
                // Both call and callvirt are matched. The opcode becomes call because the
                // replacement is static, and its (BuildTool, int) parameters take the instance and
                // id already pushed for the original call.
                if ((code[i].opcode == OpCodes.Call || code[i].opcode == OpCodes.Callvirt) && object.Equals(code[i].operand, getItem))
                {
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = capture;
                    getItemSites++;
                }
                else if (i + 1 < code.Count && code[i].LoadsField(upgradesField) && code[i + 1].opcode == OpCodes.Ldlen)
                {
                    code[i].opcode = OpCodes.Ldarg_0;
                    code[i].operand = null;
                    code[i + 1].opcode = OpCodes.Call;
                    code[i + 1].operand = effective;
                    upgradeSites++;
                }
            }
            // The method must contain exactly two of each site. The counts found are passed to
            // Il.Require, with the site named in the message.
            Il.Require(getItemSites == 2, "BuildTool_Upgrade.DeterminePreviews GetItemProto (" + getItemSites + ")");
            Il.Require(upgradeSites == 2, "BuildTool_Upgrade.DeterminePreviews Upgrades.Length (" + upgradeSites + ")");
            return code;
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(PlayerAction_Build), nameof(PlayerAction_Build.DoUpgradeObject))]
        static IEnumerable<CodeInstruction> DoUpgradeObject(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var canUpgrade = AccessTools.PropertyGetter(typeof(ItemProto), nameof(ItemProto.canUpgrade));
            var getUpgrade = AccessTools.Method(typeof(ItemProto), nameof(ItemProto.GetUpgradeItem), new Type[] { typeof(GameHistoryData), typeof(int) });
            var canUpgradeFix = AccessTools.Method(typeof(GenesisBookFixes), nameof(CanUpgrade));
            var resolveFix = AccessTools.Method(typeof(GenesisBookFixes), nameof(ResolveUpgradeItem));
            int canUpgradeSites = 0, getUpgradeSites = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if ((code[i].opcode == OpCodes.Call || code[i].opcode == OpCodes.Callvirt) && object.Equals(code[i].operand, canUpgrade))
                {
                    // The labels move from the call to the first inserted load, so a branch that
                    // targeted the call still pushes the new arguments first.
                    var labels = new List<Label>(code[i].labels);
                    code[i].labels.Clear();
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = canUpgradeFix;
                    var load = new CodeInstruction(OpCodes.Ldarg_0);
                    load.labels.AddRange(labels);
                    // With the item already on the stack, this adds this, ldarg_1 and ldarg_3 to
                    // match CanUpgrade's actionBuild, objId and upgrade. Advancing i by 3 lands on
                    // the rewritten call, and the loop then steps past it.
                    code.InsertRange(i, new CodeInstruction[] { load, new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_3) });
                    i += 3; canUpgradeSites++;
                }
                else if ((code[i].opcode == OpCodes.Call || code[i].opcode == OpCodes.Callvirt) && object.Equals(code[i].operand, getUpgrade))
                {
                    var labels = new List<Label>(code[i].labels);
                    code[i].labels.Clear();
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = resolveFix;
                    var load = new CodeInstruction(OpCodes.Ldarg_0);
                    load.labels.AddRange(labels);
                    // The history and upgrade are already pushed for GetUpgradeItem. ldarg_0 and
                    // ldarg_1 add the action and the object id that ResolveUpgradeItem takes last.
                    code.InsertRange(i, new CodeInstruction[] { load, new CodeInstruction(OpCodes.Ldarg_1) });
                    i += 2; getUpgradeSites++;
                }
            }
            Il.Require(canUpgradeSites == 1, "PlayerAction_Build.DoUpgradeObject canUpgrade (" + canUpgradeSites + ")");
            Il.Require(getUpgradeSites == 1, "PlayerAction_Build.DoUpgradeObject GetUpgradeItem (" + getUpgradeSites + ")");
            return code;
        }
    }
}
