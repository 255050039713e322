// Stand-in for the DSPReplicatorPlus add-on (not served): its plug-in and the replicator buttons the
// fixes replace.
using BepInEx;

namespace DSPReplicatorPlus
{
    [BepInPlugin("Appun.DSP.plugin.DSPReplicatorPlus", "DSPReplicatorPlus", "0.0.3")]
    public class Main : BaseUnityPlugin { }

    public static class UI
    {
        static UIReplicatorWindow Replicator => UIRoot.instance.uiGame.replicator;

        /// <summary>Queues count of the selected recipe at the end of the forge's list.</summary>
        public static void mechaForgeAddTask(int count) { Replicator.mechaForge.AddTask(Replicator.selectedRecipe.ID, count); }

        /// <summary>Queues count of the selected recipe at the head of the forge's list.</summary>
        public static void mechaForgeAddTaskHead(int count)
        {
            MechaForge forge = Replicator.mechaForge;
            int before = forge.tasks.Count;
            forge.AddTask(Replicator.selectedRecipe.ID, count);
            var added = forge.tasks.GetRange(before, forge.tasks.Count - before);
            forge.tasks.RemoveRange(before, added.Count);
            forge.tasks.InsertRange(0, added);
        }

        /// <summary>Queues as many of the selected recipe as the package pays for, at most 99; nothing without a recipe.</summary>
        public static void onClickEndMax() { if (Replicator.selectedRecipe != null) mechaForgeAddTask(Replicator.mechaForge.PredictTaskCount(Replicator.selectedRecipe.ID, 99, false)); }
        public static void onClickHeadMax() { if (Replicator.selectedRecipe != null) mechaForgeAddTaskHead(Replicator.mechaForge.PredictTaskCount(Replicator.selectedRecipe.ID, 99, false)); }
    }
}
