// Stand-in for the MassRecipePaste add-on (not served): its plug-in and its paste blocker check.
using BepInEx;

namespace MassRecipePaste
{
    [BepInPlugin("starfi5h.plugin.MassRecipePaste", "MassRecipePaste", "1.1.3")]
    public class Plugin : BaseUnityPlugin { }

    public static class Patches
    {
        public static BuildTool_Click tool;

        /// <summary>A paste is blocked while the tool has no preview to paste onto.</summary>
        public static bool Blocker() => tool.buildPreviews.Count == 0;
    }
}
