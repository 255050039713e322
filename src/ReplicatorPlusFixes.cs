/*
 * Harmony prefixes replace three replicator UI handlers of the add-on. Adding a task at the head
 * rebuilds the forge's task list with the new tasks first, and both Max buttons compute a capped
 * count and pass it to the add-on's own add method. Each prefix returns false to skip the
 * original, except AddMost when there is nothing to queue.
 */
using System.Collections.Generic;
using HarmonyLib;
using DSPReplicatorPlus;

namespace ModsPatch
{
    // 0.0.3: adding a task at the head puts the new task in front of the existing ones and shifts
    // their parent task indices by the tasks just added; the Max buttons queue at most MostBatches.
    public static class ReplicatorPlusFixes
    {
        public const string Target = "Appun.DSP.plugin.DSPReplicatorPlus";
        public const int MostBatches = 99999;

        // a build with QueueEdit already has these fixes
        public static bool AlreadyFixed()
        {
            return typeof(Main).Assembly.GetType("DSPReplicatorPlus.QueueEdit") != null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UI), "mechaForgeAddTaskHead")]
        static bool AddTaskHead(int count)
        {
            return AddAtHead(UIRoot.instance.uiGame.replicator.mechaForge,
                UIRoot.instance.uiGame.replicator.selectedRecipe.ID, count);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UI), "onClickEndMax")]
        static bool EndMax()
        {
            return AddMost(UI.mechaForgeAddTask);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UI), "onClickHeadMax")]
        static bool HeadMax()
        {
            return AddMost(UI.mechaForgeAddTaskHead);
        }

        static bool AddMost(System.Action<int> add)
        {
            UIReplicatorWindow replicator = UIRoot.instance.uiGame.replicator;
            // Instant items, or no selected recipe, return true and leave those cases to the
            // original handler.
            if (replicator.isInstantItem || replicator.selectedRecipe == null) return true;
            add(System.Math.Min(replicator.mechaForge.PredictTaskCount(replicator.selectedRecipe.ID, MostBatches, false), MostBatches));
            return false;
        }

        public static bool AddAtHead(MechaForge forge, int recipeId, int count)
        {
            List<ForgeTask> old = new List<ForgeTask>(forge.tasks);
            // The list is emptied and recalculated before AddTask, so the new task and any tasks
            // it creates land at index 0 onward.
            forge.tasks.Clear();
            forge.CalculateExtra();

            forge.AddTask(recipeId, count);
            // Example: two old tasks where task 1 has parent 0, and AddTask creates three tasks;
            // offset is 3, so the old child's parent becomes 3, which is where its parent sits
            // after AddRange.
            int offset = forge.tasks.Count;
            foreach (ForgeTask task in old)
            {
                if (task.parentTaskIndex >= 0) task.parentTaskIndex += offset;
            }
            forge.tasks.AddRange(old);
            forge.CalculateExtra();
            return false;
        }
    }
}
