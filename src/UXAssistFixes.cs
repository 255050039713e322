/*
 * Harmony prefixes replace four methods of the add-on, and each returns false on every path, so
 * the originals never run. AuxStart redoes the compatibility start-up: it reads ShowStationInfo
 * from AuxConfig when that type exists and from the main type otherwise, then hooks the speed-up
 * setter. The three fill methods act only on the player's current factory. They compute how many
 * workers are missing with MissingWorkers, take that many items from the player's package, and add
 * what TakeItem returns to the idle count.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UXAssist;
using UXAssist.Common.ModCompat;
using UXAssist.ModsCompat;
using UXAssist.Patches.Logistics;

namespace ModsPatch
{
    // UXAssist 1.6.5:
    // - AuxilaryfunctionWrapper.Start also finds ShowStationInfo on Auxilaryfunction's AuxConfig type.
    // - The auto-refill of station drones, ships and dispenser couriers only adds what is missing,
    //   counting idle and working ones, and only on the player's current planet.
    public static class UXAssistFixes
    {
        public const string Target = "org.soardev.uxassist";
        public static bool AlreadyFixed()
        {
            // A MissingWorkers method on LogisticsPatch marks a build that already has these
            // repairs.
            return typeof(LogisticsPatch).GetMethod("MissingWorkers", AccessTools.all) != null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(AuxilaryfunctionWrapper), "Start")]
        static bool AuxStart(Harmony harmony)
        {
            PluginInfo aux;
            // Without the other add-on loaded there is nothing to wire up, and the original Start
            // is still skipped.
            if (!ModCompatHelper.TryGetLoadedPluginInfo("cn.blacksnipe.dsp.Auxilaryfunction", out aux)) return false;

            Type mainType;
            if (!ModCompatHelper.TryGetPluginType(aux, "Auxilaryfunction.Auxilaryfunction", out mainType))
            { UXAssist.UXAssist.Logger.LogWarning("Failed to locate Auxilaryfunction main type"); return false; }

            // Newer builds keep the setting on AuxConfig; older ones on the main type.
            var configType = aux.Instance.GetType().Assembly.GetType("Auxilaryfunction.AuxConfig");
            if (!ModCompatHelper.TryGetFieldValue(configType ?? mainType, "ShowStationInfo",
                    aux.Instance, ref AuxilaryfunctionWrapper.ShowStationInfo))
                UXAssist.UXAssist.Logger.LogWarning("Failed to get ShowStationInfo from Auxilaryfunction");

            Type speedUpType;
            if (!ModCompatHelper.TryGetPluginType(aux, "Auxilaryfunction.Patch.SpeedUpPatch", out speedUpType))
            { UXAssist.UXAssist.Logger.LogWarning("Failed to locate Auxilaryfunction SpeedUpPatch"); return false; }
            System.Reflection.MethodInfo setEnable;
            if (!ModCompatHelper.TryGetPropertySetter(speedUpType, "Enable", out setEnable))
            { UXAssist.UXAssist.Logger.LogWarning("Failed to resolve SpeedUpPatch.set_Enable() from Auxilaryfunction"); return false; }
            // The harmony argument is the one the original Start received, so the setter hook is
            // owned by that instance, not by this module.
            harmony.Patch(setEnable, prefix: new HarmonyMethod(
                AccessTools.Method(typeof(AuxilaryfunctionWrapper), "PatchSpeedUpPatchEnable")));
            return false;
        }

        public static int MissingWorkers(int target, int capacity, int idle, int working)
        {
            // Negative counts yield 0 rather than a refill.
            if (idle < 0 || working < 0) return 0;
            // The target is clamped to 0..capacity, and the subtraction is done in long so large
            // counts cannot overflow. Example: target 50, capacity 30, 5 idle and 10 working give
            // 30-5-10 = 15; with 20 idle and 15 working the result is 0.
            return (int)Math.Max(0, (long)Math.Max(0, Math.Min(target, capacity)) - idle - working);
        }

        static bool Local(PlanetFactory factory)
        {
            // Stations on other planets are left alone.
            return factory != null && GameMain.mainPlayer != null && GameMain.mainPlayer.factory == factory;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(LogisticsPatch), "StationFillDrones")]
        static bool StationFillDrones(PlanetFactory factory, StationComponent station)
        {
            if (!Local(factory) || station?.workDroneDatas == null) return false;
            int need = MissingWorkers(station.isStellar
                    ? LogisticsPatch.AutoConfigILSDroneCount.Value
                    : LogisticsPatch.AutoConfigPLSDroneCount.Value,
                station.workDroneDatas.Length, station.idleDroneCount, station.workDroneCount);
            if (need > 0)
            {
                int inc;
                // The idle count grows by what TakeItem returns rather than by need.
                station.idleDroneCount += GameMain.data.mainPlayer.package.TakeItem(5001, need, out inc);
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(LogisticsPatch), "StationFillShips")]
        static bool StationFillShips(PlanetFactory factory, StationComponent station)
        {
            if (!Local(factory) || station?.workShipDatas == null) return false;
            // ships are capped at 64 slots while the array may be bigger
            int need = MissingWorkers(LogisticsPatch.AutoConfigILSShipCount.Value,
                Math.Min(64, station.workShipDatas.Length), station.idleShipCount, station.workShipCount);
            if (need > 0)
            {
                int inc;
                station.idleShipCount += GameMain.data.mainPlayer.package.TakeItem(5002, need, out inc);
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(LogisticsPatch), "DispenserFillCouriers")]
        static bool DispenserFillCouriers(PlanetFactory factory, DispenserComponent dispenser)
        {
            if (!Local(factory) || dispenser?.workCourierDatas == null) return false;
            int need = MissingWorkers(LogisticsPatch.AutoConfigDispenserCourierCount.Value,
                dispenser.workCourierDatas.Length, dispenser.idleCourierCount, dispenser.workCourierCount);
            if (need > 0)
            {
                int inc;
                dispenser.idleCourierCount += GameMain.data.mainPlayer.package.TakeItem(5003, need, out inc);
            }
            return false;
        }
    }
}
