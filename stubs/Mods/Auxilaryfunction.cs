// Stand-in for the Auxilaryfunction add-on (not served): its plug-in, settings, auto-fill hooks,
// fill-all services and the move-to-unbuilt helper whose two item checks the fix rewrites.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace Auxilaryfunction
{
    [BepInPlugin("cn.blacksnipe.dsp.Auxilaryfunction", "Auxilaryfunction", "3.1.2")]
    public class Auxilaryfunction : BaseUnityPlugin
    {
        /// <summary>The player the add-on acts for: the game's main player.</summary>
        public static Player player => GameMain.mainPlayer;
        /// <summary>The prebuild the mecha is flying to; 0 for none.</summary>
        public static int autoMoveTargetId;

        /// <summary>
        /// Keeps the current target while the player still holds its item, else picks the closest
        /// prebuild the player holds the item for.
        /// </summary>
        public static void AutoMovetounbuilt()
        {
            PlanetFactory factory = player?.factory;
            if (factory == null) return;
            int target = autoMoveTargetId;
            if (target > 0 && target < factory.prebuildPool.Length && factory.prebuildPool[target].id == target
                && player.package.GetItemCount(factory.prebuildPool[target].protoId) > 0) return;
            autoMoveTargetId = 0;
            float best = float.MaxValue;
            for (int i = 1; i < factory.prebuildPool.Length; i++)
            {
                ref PrebuildData prebuild = ref factory.prebuildPool[i];
                if (prebuild.id != i || player.package.GetItemCount(prebuild.protoId) <= 0) continue;
                float distance = UnityEngine.Vector3.SqrMagnitude(prebuild.pos - player.mecha.skillCastRightL);
                if (distance < best) { best = distance; autoMoveTargetId = i; }
            }
        }
    }

    public static class AuxConfig
    {
        public static ConfigEntry<bool> ShowStationInfo = new ConfigEntry<bool>(true);
        public static ConfigEntry<bool> autosetSomevalue_bool = new ConfigEntry<bool>(true);
        public static ConfigEntry<int> auto_supply_starfuelID = new ConfigEntry<int>(1803);
        public static ConfigEntry<int> auto_supply_starfuel = new ConfigEntry<int>(4);
        public static ConfigEntry<bool> auto_supply_station = new ConfigEntry<bool>(true);
        public static ConfigEntry<int> auto_supply_drone = new ConfigEntry<int>(10);
        public static ConfigEntry<int> auto_supply_ship = new ConfigEntry<int>(5);
        public static ConfigEntry<int> auto_supply_warp = new ConfigEntry<int>(20);
        public static ConfigEntry<bool> autosetCourier_bool = new ConfigEntry<bool>(true);
        public static ConfigEntry<int> auto_supply_Courier = new ConfigEntry<int>(10);
        public static ConfigEntry<double> stationdronedist = new ConfigEntry<double>(180);
        public static ConfigEntry<float> stationmaxpowerpertick = new ConfigEntry<float>(30);
        public static ConfigEntry<float> DroneStartCarry = new ConfigEntry<float>(0.1f);
        public static ConfigEntry<float> ShipStartCarry = new ConfigEntry<float>(1f);
        public static ConfigEntry<double> stationwarpdist = new ConfigEntry<double>(12);
        public static ConfigEntry<int> stationshipdist = new ConfigEntry<int>(61);
        public static ConfigEntry<int> veincollectorspeed = new ConfigEntry<int>(10);
        /// <summary>The planet the player stands on, as the add-on tracks it.</summary>
        public static PlanetData LocalPlanet => GameMain.localPlanet;
    }

    /// <summary>The add-on's hooks on the game's New*Component methods: they fill each new building.</summary>
    public static class AuxilaryfunctionPatch
    {
        public static void NewGeneratorComponentPatch(ref int __result, PowerSystem __instance)
        {
            ref PowerGeneratorComponent gen = ref __instance.genPool[__result];
            int want = AuxConfig.auto_supply_starfuel.Value - gen.fuelCount;
            if (want > 0) gen.SetNewFuel(AuxConfig.auto_supply_starfuelID.Value, (short)(gen.fuelCount + want), 0);
        }

        public static void NewStationComponentPatch(ref StationComponent __result, PlanetTransport __instance)
        {
            __result.idleDroneCount = AuxConfig.auto_supply_drone.Value;
            if (__result.isStellar) __result.idleShipCount = AuxConfig.auto_supply_ship.Value;
        }

        public static void NewDispenserComponentPatch(int __result, PlanetTransport __instance)
        {
            __instance.dispenserPool[__result].idleCourierCount = AuxConfig.auto_supply_Courier.Value;
        }
    }
}

namespace Auxilaryfunction.Models
{
    public static class BuildTargetValues
    {
        /// <summary>Which automatic settings a new building gets, by the add-on's setting name.</summary>
        public static readonly Dictionary<string, bool> Enabled = new Dictionary<string, bool>();
        public static bool IsConfigEnabled(string name) => Enabled.TryGetValue(name, out bool on) && on;
    }
}

namespace Auxilaryfunction.Services
{
    /// <summary>The add-on's fill-all buttons, acting on every building of the local planet.</summary>
    public static class LogisticsService
    {
        public static void AddCourierToAllStar()
        {
            foreach (DispenserComponent dispenser in AuxConfig.LocalPlanet.factory.transport.dispenserPool)
                if (dispenser != null) dispenser.idleCourierCount = AuxConfig.auto_supply_Courier.Value;
        }

        public static void AddDroneShipToStation()
        {
            foreach (StationComponent station in AuxConfig.LocalPlanet.factory.transport.stationPool)
                if (station != null) { station.idleDroneCount = AuxConfig.auto_supply_drone.Value; station.warperCount = AuxConfig.auto_supply_warp.Value; }
        }

        public static void AddFuelToAllStar()
        {
            PowerSystem power = AuxConfig.LocalPlanet.factory.powerSystem;
            for (int id = 1; id < power.genCursor; id++)
                power.genPool[id].SetNewFuel(AuxConfig.auto_supply_starfuelID.Value, (short)AuxConfig.auto_supply_starfuel.Value, 0);
        }
    }
}

namespace Auxilaryfunction.Patch
{
    public static class SpeedUpPatch
    {
        public static bool Enable { get; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] set; }
    }
}
