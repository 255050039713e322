/*
 * Tests UXAssist's compatibility wrapper for the Auxilaryfunction add-on and its logistics
 * auto-fill. StartAndFlip clears the wrapper's two static fields, runs Start under a throwaway
 * Harmony instance, toggles the speed-up switch and unpatches. Each call therefore starts from
 * nulls and leaves no hook behind. One test swaps the registered plug-in for a dynamically built
 * older type, or removes it, and puts the real entry back afterward. The last test fills drones,
 * ships and couriers from the player's package for stations on two planets.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Auxilaryfunction.Patch;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UXAssist.ModsCompat;
using UXAssist.Patches.Logistics;
using Xunit;

namespace ModsPatch.Tests
{
    public class UXAssistTests
    {
        /// <summary>
        /// The plug-in id under which the Auxilaryfunction entry sits in Chainloader.PluginInfos,
        /// used to swap or remove it.
        /// </summary>
        const string Aux = "cn.blacksnipe.dsp.Auxilaryfunction";

        /// <summary>Runs Start under a fresh Harmony, flips the speed-up on, then unpatches; returns whether the hook saw it.</summary>
        static bool StartAndFlip()
        {
            World.New();
            // Both fields are cleared first so that a value left by an earlier call cannot make a
            // result pass.
            AuxilaryfunctionWrapper.ShowStationInfo = null;
            AuxilaryfunctionWrapper.AuxSpeedUpEnabled = null;
            var harmony = new Harmony("test.uxassist.aux");
            try
            {
                AuxilaryfunctionWrapper.Start(harmony);
                SpeedUpPatch.Enable = true;
                // This is true only if a hook on the switch copied the new value into the wrapper
                // during this call.
                return AuxilaryfunctionWrapper.AuxSpeedUpEnabled == true;
            }
            finally { harmony.UnpatchSelf(); SpeedUpPatch.Enable = false; }
        }

        [Fact]
        public void AuxilaryfunctionStartReadsAuxConfigAndHooksSpeedUpUnderTheGivenHarmony()
        {
            Assert.True(StartAndFlip());
            Assert.Same(Auxilaryfunction.AuxConfig.ShowStationInfo, AuxilaryfunctionWrapper.ShowStationInfo);
            // Once the given Harmony is unpatched, the hook is gone: it was made under that instance.
            AuxilaryfunctionWrapper.AuxSpeedUpEnabled = null;
            SpeedUpPatch.Enable = false;
            // The test asserts null rather than false, because a hook still in place would have
            // written the false just set.
            Assert.Null(AuxilaryfunctionWrapper.AuxSpeedUpEnabled);
        }

        [Fact]
        public void AuxilaryfunctionStartUsesTheMainTypeWithoutAuxConfigAndWiresNothingWhenAbsent()
        {
            World.New();
            // The real entry is kept so the finally block can restore it, since PluginInfos is
            // shared with other tests.
            PluginInfo loaded = Chainloader.PluginInfos[Aux];
            try
            {
                // An older build: the setting is on the main type, and there is no AuxConfig or SpeedUpPatch.
                var setting = new ConfigEntry<bool>(false);
                Chainloader.PluginInfos[Aux] = new PluginInfo { Metadata = loaded.Metadata, Instance = OlderAuxilaryfunction(setting) };
                // The older type offers no speed-up switch to hook, so the flip goes unseen. The
                // setting is still found on the main type.
                Assert.False(StartAndFlip());
                Assert.Same(setting, AuxilaryfunctionWrapper.ShowStationInfo);

                Chainloader.PluginInfos.Remove(Aux);
                // With no entry at all, Start leaves ShowStationInfo at the null that StartAndFlip
                // set.
                Assert.False(StartAndFlip());
                Assert.Null(AuxilaryfunctionWrapper.ShowStationInfo);
            }
            finally { Chainloader.PluginInfos[Aux] = loaded; }
        }

        /// <summary>A plug-in instance whose assembly holds only Auxilaryfunction.Auxilaryfunction with a static ShowStationInfo.</summary>
        static BaseUnityPlugin OlderAuxilaryfunction(ConfigEntry<bool> setting)
        {
            ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("OlderAux"), AssemblyBuilderAccess.Run).DefineDynamicModule("OlderAux");
            TypeBuilder builder = module.DefineType("Auxilaryfunction.Auxilaryfunction", TypeAttributes.Public, typeof(BaseUnityPlugin));
            builder.DefineField("ShowStationInfo", typeof(ConfigEntry<bool>), FieldAttributes.Public | FieldAttributes.Static);
            Type type = builder.CreateType();
            // The field is static, so SetValue takes null as its target, and the value is stored
            // before any instance exists.
            type.GetField("ShowStationInfo").SetValue(null, setting);
            return (BaseUnityPlugin)Activator.CreateInstance(type);
        }

        [Fact]
        public void FillAddsOnlyMissingWorkersFromThePackageOnTheCurrentPlanet()
        {
            GameData data = World.New();
            // here is the player's planet, 101, and there is a second planet, 102, with factory
            // index 1.
            PlanetFactory here = data.factories[0], there = new PlanetFactory(data, new PlanetData { id = 102 }, 1);
            StorageComponent package = data.mainPlayer.package;
            World.Put(package, 0, 5001, 100);
            World.Put(package, 1, 5002, 10);
            World.Put(package, 2, 5003, 4);
            // The ship target is a shared setting, so it is saved here and restored in finally.
            int shipTarget = LogisticsPatch.AutoConfigILSShipCount.Value;
            LogisticsPatch.AutoConfigILSShipCount.Value = 100;
            try
            {
                // Drones: target 20 clamped to 15 slots, 4 idle and 6 at work: 5 missing.
                var pls = new StationComponent { workDroneDatas = new DroneData[15], idleDroneCount = 4, workDroneCount = 6 };
                // Ships: target 100 capped at 64 slots, 30 idle and 30 at work: 4 missing.
                var ils = new StationComponent { isStellar = true, workShipDatas = new ShipData[100], idleShipCount = 30, workShipCount = 30 };
                // Couriers: target 10, 2 idle and 3 at work: 5 missing, the package holds 4.
                var dispenser = new DispenserComponent { workCourierDatas = new CourierData[20], idleCourierCount = 2, workCourierCount = 3 };
                var far = new StationComponent { workDroneDatas = new DroneData[15], isStellar = true, workShipDatas = new ShipData[10] };
                var farDispenser = new DispenserComponent { workCourierDatas = new CourierData[20] };
                LogisticsPatch.StationFillDrones(here, pls);
                LogisticsPatch.StationFillShips(here, ils);
                LogisticsPatch.DispenserFillCouriers(here, dispenser);
                LogisticsPatch.StationFillDrones(there, far);
                LogisticsPatch.StationFillShips(there, far);
                LogisticsPatch.DispenserFillCouriers(there, farDispenser);

                // Idle counts rise by what was added: 4 + 5 = 9 drones, 30 + 4 = 34 ships and 2 +
                // 4 = 6 couriers, with the couriers held to the 4 in stock.
                Assert.Equal((9, 34, 6), (pls.idleDroneCount, ils.idleShipCount, dispenser.idleCourierCount));
                // The package loses the same amounts: 100 - 5, 10 - 4 and 4 - 4.
                Assert.Equal((95, 6, 0), (package.GetItemCount(5001), package.GetItemCount(5002), package.GetItemCount(5003)));
                // The far station gets nothing even though 95 drones and 6 ships remain in the
                // package, so its planet, not the stock, stops the fill. Its couriers would have
                // found none left anyway.
                Assert.Equal((0, 0, 0), (far.idleDroneCount, far.idleShipCount, farDispenser.idleCourierCount));
            }
            finally { LogisticsPatch.AutoConfigILSShipCount.Value = shipTarget; }
        }
    }
}
