/*
 * Registers a plugin that, on Awake, walks a fixed table of repair modules and applies each one in
 * table order. A Module looks up its target add-on through the BepInEx chainloader and skips it
 * when the add-on is absent. It then asks its AlreadyFixed check whether the installed build needs
 * nothing, and otherwise applies every Harmony patch declared on its patch class under its own
 * Harmony id. Any exception during patching is logged and that module's partial patches are
 * removed, so one failing module does not stop the others. Plugin.Log is shared by all modules and
 * must be set before the first Apply.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;

namespace ModsPatch
{
    // Soft dependencies let the plugin load when the target add-ons are absent, but order it after
    // them when they are present, so their types are loaded before Awake patches them.
    [BepInPlugin(Guid, "GalvaVik", "1.0.9")]
    [BepInDependency("org.soardev.uxassist", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("starfi5h.plugin.LaserClearing", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.hetima.dsp.PlanetFinder", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("starfi5h.plugin.BuildToolOpt", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cn.blacksnipe.dsp.Auxilaryfunction", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cn.blacksnipe.dsp.Multfuntion_mod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Gnimaerd.DSP.plugin.MoreMegaStructure", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Appun.DSP.plugin.AllPlanetInfo", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Appun.DSP.plugin.BigInventory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("starfi5h.plugin.MassRecipePaste", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.hetima.dsp.LSTM", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Appun.DSP.plugin.DSPReplicatorPlus", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.kremnev8.plugin.RebindBuildBar", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.LoShin.GenesisBook", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.kremnev8.plugin.BlueprintTweaks", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bug.dsp.modspatch";
        internal static ManualLogSource Log;

        /// <summary>
        /// Each entry gives a display name, the target's plugin guid, the version the repairs were
        /// written for, the check that reports a build already containing them, and the class whose
        /// Harmony attributes define the patches. The last entry has no guid or version because it
        /// patches the game itself, so it runs unless its own check says otherwise.
        /// </summary>
        internal static readonly Module[] Modules = new[]
        {
            new Module("UXAssist", UXAssistFixes.Target, "1.6.5",
                UXAssistFixes.AlreadyFixed, typeof(UXAssistFixes)),
            new Module("LaserClearing", "starfi5h.plugin.LaserClearing", "1.0.8",
                LaserClearingFixes.AlreadyFixed, typeof(LaserClearingFixes)),
            new Module("PlanetFinder", "com.hetima.dsp.PlanetFinder", "1.3.2",
                PlanetFinderFixes.AlreadyFixed, typeof(PlanetFinderFixes)),
            new Module("BuildToolOpt", "starfi5h.plugin.BuildToolOpt", "1.2.0",
                BuildToolOptFixes.AlreadyFixed, typeof(BuildToolOptFixes)),
            new Module("Auxilaryfunction", "cn.blacksnipe.dsp.Auxilaryfunction", "3.1.2",
                AuxilaryfunctionFixes.AlreadyFixed, typeof(AuxilaryfunctionFixes)),
            new Module("Multifunction", "cn.blacksnipe.dsp.Multfuntion_mod", "4.0.8",
                MultifunctionFixes.AlreadyFixed, typeof(MultifunctionFixes)),
            new Module("MoreMegaStructure", "Gnimaerd.DSP.plugin.MoreMegaStructure", "2.0.4",
                MoreMegaStructureFixes.AlreadyFixed, typeof(MoreMegaStructureFixes)),
            new Module("AllPlanetInfo", "Appun.DSP.plugin.AllPlanetInfo", "1.1.14",
                AllPlanetInfoFixes.AlreadyFixed, typeof(AllPlanetInfoFixes)),
            new Module("BigInventory", "Appun.DSP.plugin.BigInventory", "1.0.8",
                BigInventoryFixes.AlreadyFixed, typeof(BigInventoryFixes)),
            new Module("MassRecipePaste", "starfi5h.plugin.MassRecipePaste", "1.1.3",
                MassRecipePasteFixes.AlreadyFixed, typeof(MassRecipePasteFixes)),
            new Module("LSTM", "com.hetima.dsp.LSTM", "0.9.6",
                LSTMFixes.AlreadyFixed, typeof(LSTMFixes)),
            new Module("ReplicatorPlus", ReplicatorPlusFixes.Target, "0.0.3",
                ReplicatorPlusFixes.AlreadyFixed, typeof(ReplicatorPlusFixes)),
            new Module("RebindBuildBar", RebindBuildBarFixes.Target, "1.0.7",
                RebindBuildBarFixes.AlreadyFixed, typeof(RebindBuildBarFixes)),
            new Module("GenesisBook", "org.LoShin.GenesisBook", "3.2.3",
                GenesisBookFixes.AlreadyFixed, typeof(GenesisBookFixes)),
            new Module("BlueprintTweaks", "org.kremnev8.plugin.BlueprintTweaks", "1.6.13",
                BlueprintTweaksFixes.AlreadyFixed, typeof(BlueprintTweaksFixes)),
            new Module("UnlimitedPlanetaryShield", null, null,
                UnlimitedPlanetaryShield.AlreadyFixed, typeof(UnlimitedPlanetaryShield)),
        };

        void Awake()
        {
            // Set first because Module.Apply logs through Plugin.Log.
            Log = Logger;
            foreach (var module in Modules) module.Apply();
        }
    }

    internal sealed class Module
    {
        readonly string name;
        readonly string guid;
        readonly string version;
        readonly Func<bool> alreadyFixed;
        readonly Type patches;

        /// <summary>
        /// Becomes true only after PatchAll finished without throwing; a skipped or rolled-back
        /// module keeps it false.
        /// </summary>
        internal bool Active;

        internal Module(string name, string guid, string version, Func<bool> alreadyFixed, Type patches)
        {
            this.name = name;
            this.guid = guid;
            this.version = version;
            this.alreadyFixed = alreadyFixed;
            this.patches = patches;
        }

        internal void Apply()
        {
            // Without a guid (UnlimitedPlanetaryShield patches the game itself, no host mod) the
            // patches are applied unconditionally.
            string version = null;
            if (guid != null)
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(guid, out info)) return;
                // The installed version feeds only the log label and is never compared with the
                // expected version, so a mismatched build is rejected only when a patch throws,
                // for example through an Il.Require check.
                version = info.Metadata.Version.ToString();
            }
            string label = version != null ? name + " " + version : name;

            // The check runs before any Harmony instance is created, so a build that reports it
            // needs nothing is left entirely untouched.
            if (alreadyFixed()) { Plugin.Log.LogInfo(label + " already contains these fixes, nothing patched"); return; }
            // A separate Harmony id per module lets UnpatchSelf below remove only this module's
            // patches and leave other modules' patches in place.
            var harmony = new Harmony("bug.dsp.modspatch." + name);
            try
            {
                harmony.PatchAll(patches);
                Active = true;
                Plugin.Log.LogInfo(label + " patched");
            }
            catch (Exception e)
            {
                // The expected version is added only for modules that have one; a module written
                // for 1.6.5 but installed at 1.6.6 logs 1.6.6 in the label and 1.6.5 in this note.
                string expected = this.version != null ? " (fixes written for " + this.version + ")" : "";
                Plugin.Log.LogError(label + " could not be patched" + expected
                    + "; it is left as it is. " + e);
                // PatchAll may have applied some methods before throwing, and removing them keeps
                // the target from being left half patched. A failure here is only logged, so the
                // loop in Awake still reaches the remaining modules.
                try { harmony.UnpatchSelf(); }
                catch (Exception cleanup) { Plugin.Log.LogError(name + ": removing the partial patches failed: " + cleanup.Message); }
            }
        }
    }
}
