// Stand-in for the UXAssist add-on (not served): its plug-in, the Auxilaryfunction compat wrapper,
// the reflection helper it uses, and the logistics auto-refill the fixes replace.
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace UXAssist
{
    [BepInPlugin("org.soardev.uxassist", "UXAssist", "1.6.5")]
    public class UXAssist : BaseUnityPlugin
    {
        public new static ManualLogSource Logger = new ManualLogSource("UXAssist");
    }
}

namespace UXAssist.Common.ModCompat
{
    public static class ModCompatHelper
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static bool TryGetLoadedPluginInfo(string guid, out PluginInfo info) =>
            Chainloader.PluginInfos.TryGetValue(guid, out info) && info?.Instance != null;

        public static bool TryGetPluginType(PluginInfo info, string typeName, out Type type)
        {
            type = info?.Instance?.GetType().Assembly.GetType(typeName);
            return type != null;
        }

        /// <summary>Reads a static field, or an instance field of instance, when its value is a T.</summary>
        public static bool TryGetFieldValue<T>(Type type, string fieldName, object instance, ref T value)
        {
            FieldInfo field = type?.GetField(fieldName, All);
            if (field == null || (!field.IsStatic && !type.IsInstanceOfType(instance))) return false;
            if (!(field.GetValue(field.IsStatic ? null : instance) is T found)) return false;
            value = found;
            return true;
        }

        public static bool TryGetPropertySetter(Type type, string propertyName, out MethodInfo setter)
        {
            setter = type?.GetProperty(propertyName, All)?.GetSetMethod(true);
            return setter != null;
        }
    }
}

namespace UXAssist.ModsCompat
{
    using global::UXAssist.Common.ModCompat;

    public static class AuxilaryfunctionWrapper
    {
        public static ConfigEntry<bool> ShowStationInfo;
        /// <summary>Last value Auxilaryfunction's speed-up was switched to, seen through the setter hook.</summary>
        public static bool? AuxSpeedUpEnabled;

        /// <summary>Wires UXAssist to a loaded Auxilaryfunction: its station-info setting and its speed-up switch.</summary>
        public static void Start(Harmony harmony)
        {
            if (!ModCompatHelper.TryGetLoadedPluginInfo("cn.blacksnipe.dsp.Auxilaryfunction", out PluginInfo aux)) return;
            if (!ModCompatHelper.TryGetPluginType(aux, "Auxilaryfunction.Auxilaryfunction", out Type mainType)) return;
            ModCompatHelper.TryGetFieldValue(mainType, "ShowStationInfo", aux.Instance, ref ShowStationInfo);
            if (ModCompatHelper.TryGetPluginType(aux, "Auxilaryfunction.Patch.SpeedUpPatch", out Type speedUp)
                && ModCompatHelper.TryGetPropertySetter(speedUp, "Enable", out MethodInfo setEnable))
                harmony.Patch(setEnable, prefix: new HarmonyMethod(AccessTools.Method(typeof(AuxilaryfunctionWrapper), nameof(PatchSpeedUpPatchEnable))));
        }

        static void PatchSpeedUpPatchEnable(bool value) { AuxSpeedUpEnabled = value; }
    }
}

namespace UXAssist.Patches.Logistics
{
    public static class LogisticsPatch
    {
        public static ConfigEntry<int> AutoConfigPLSDroneCount = new ConfigEntry<int>(20);
        public static ConfigEntry<int> AutoConfigILSDroneCount = new ConfigEntry<int>(50);
        public static ConfigEntry<int> AutoConfigILSShipCount = new ConfigEntry<int>(10);
        public static ConfigEntry<int> AutoConfigDispenserCourierCount = new ConfigEntry<int>(10);

        /// <summary>Tops the idle drones up to the configured count from the main player's package.</summary>
        public static void StationFillDrones(PlanetFactory factory, StationComponent station)
        {
            int want = (station.isStellar ? AutoConfigILSDroneCount : AutoConfigPLSDroneCount).Value - station.idleDroneCount;
            if (want > 0) station.idleDroneCount += GameMain.mainPlayer.package.TakeItem(5001, want, out _);
        }

        public static void StationFillShips(PlanetFactory factory, StationComponent station)
        {
            int want = AutoConfigILSShipCount.Value - station.idleShipCount;
            if (want > 0) station.idleShipCount += GameMain.mainPlayer.package.TakeItem(5002, want, out _);
        }

        public static void DispenserFillCouriers(PlanetFactory factory, DispenserComponent dispenser)
        {
            int want = AutoConfigDispenserCourierCount.Value - dispenser.idleCourierCount;
            if (want > 0) dispenser.idleCourierCount += GameMain.mainPlayer.package.TakeItem(5003, want, out _);
        }
    }
}
