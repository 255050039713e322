/*
 * Checks how the plug-in applies its fix modules at start-up: the order and outcome written to the
 * start log, and what one Module does when its add-on is absent, already fixed, or fails to patch.
 * Each module patches under its own Harmony id, "bug.dsp.modspatch." plus its name, so a test can
 * ask Harmony whether any patch of that module remains. The two nested patch classes supply a set
 * that fails part-way and a set that applies.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace ModsPatch.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Runs before each test so that the start-up log and the module table exist.
        /// </summary>
        public StartTests() { Loaded.Ensure(); }

        [Fact]
        public void EveryModuleIsPatchedInTableOrder()
        {
            // Keeps only log lines that carry a "] " tag and strips everything up to it, leaving
            // each module's own message.
            string[] patched = Loaded.StartLog.Split('\n').Where(l => l.Contains("] ")).Select(l => l.Substring(l.IndexOf("] ") + 2).Trim()).ToArray();
            Assert.Equal(new[]
            {
                "UXAssist 1.6.5 patched", "LaserClearing 1.0.8 patched", "PlanetFinder 1.3.2 patched", "BuildToolOpt 1.2.0 patched",
                "Auxilaryfunction 3.1.2 patched", "Multifunction 4.0.8 patched", "MoreMegaStructure 2.0.4 patched",
                "AllPlanetInfo 1.1.14 patched", "BigInventory 1.0.8 patched", "MassRecipePaste 1.1.3 patched", "LSTM 0.9.6 patched",
                "ReplicatorPlus 0.0.3 patched", "RebindBuildBar 1.0.7 patched", "GenesisBook 3.2.3 patched",
                "BlueprintTweaks 1.6.13 patched", "UnlimitedPlanetaryShield patched",
            }, patched);
            Assert.All(Plugin.Modules, m => Assert.True(m.Active));
        }

        [Fact]
        public void AbsentAddOnIsSkippedBeforeItsCheck()
        {
            bool asked = false;
            var module = new Module("Absent", "no.such.addon", "1.0", () => asked = true, typeof(BrokenPatches));
            // The add-on id matches nothing loaded, so the check delegate must not run and nothing
            // may be logged.
            string log = Loaded.Capture(module.Apply);
            Assert.False(asked);
            Assert.False(module.Active);
            Assert.Equal("", log);
        }

        [Fact]
        public void AlreadyFixedAddOnIsLeftUntouched()
        {
            // The check returns true for the installed 1.6.5, so Apply only logs and leaves
            // Harmony untouched.
            var module = new Module("Fixed", "org.soardev.uxassist", "1.6.5", () => true, typeof(BrokenPatches));
            string log = Loaded.Capture(module.Apply);
            Assert.Contains("Fixed 1.6.5 already contains these fixes, nothing patched", log);
            Assert.False(module.Active);
            Assert.False(Harmony.HasAnyPatches("bug.dsp.modspatch.Fixed"));
        }

        [Fact]
        public void ThrowingModuleIsRolledBackAndTheNextStillApplies()
        {
            var broken = new Module("Broken", "org.soardev.uxassist", "9.9.9", () => false, typeof(BrokenPatches));
            var next = new Module("Next", "org.soardev.uxassist", "1.6.5", () => false, typeof(NextPatches));
            string log = Loaded.Capture(() => { broken.Apply(); next.Apply(); });
            // The message gives the installed version, 1.6.5, next to the 9.9.9 the fixes were
            // written for, and then the label of the missing pattern.
            Assert.Contains("Broken 1.6.5 could not be patched (fixes written for 9.9.9); it is left as it is.", log);
            Assert.Contains("pattern not found: test pattern", log);
            Assert.False(broken.Active);
            // No patch survives under Broken's id, including the prefix that had applied before
            // the transpiler failed.
            Assert.False(Harmony.HasAnyPatches("bug.dsp.modspatch.Broken"));
            Assert.True(next.Active);
            Assert.True(Harmony.HasAnyPatches("bug.dsp.modspatch.Next"));
            // Next stays patched after its assertions, so it is unpatched here to leave Translate
            // without its postfix for later tests.
            new Harmony("bug.dsp.modspatch.Next").UnpatchAll("bug.dsp.modspatch.Next");
        }

        /// <summary>A prefix that applies, then a transpiler whose pattern is missing.</summary>
        static class BrokenPatches
        {
            /// <summary>
            /// Both classes patch Localization.Translate, so the failing module and the working
            /// module touch the same method.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Localization), nameof(Localization.Translate))]
            static void Prefix() { }

            [HarmonyTranspiler, HarmonyPatch(typeof(UICanvasScalerHandler), MethodType.StaticConstructor)]
            static IEnumerable<CodeInstruction> Miss(IEnumerable<CodeInstruction> code)
            {
                Il.Require(false, "test pattern");
                return code;
            }
        }

        static class NextPatches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Localization), nameof(Localization.Translate))]
            static void Postfix() { }
        }
    }
}
