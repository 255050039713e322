/*
 * Replaces PlanetFinder's resource matching, amount totals, collector counts and distance sort
 * keys. IDs below 1000 are treated as vein types, found through vein groups on planets that are
 * not gas giants. IDs from 1000 up match only a planet's water or gas items. Vein groups come from
 * the live planet once it is scanned, and from the mod's cache otherwise, and the counting methods
 * all read them through VeinGroups. Every prefix returns false, so the mod's originals never run.
 */
using System;
using HarmonyLib;
using PlanetFinderMod;
using UnityEngine;

namespace ModsPatch
{
    public static class PlanetFinderFixes
    {
        public const string Target = "com.hetima.dsp.PlanetFinder";
        private const int FirstItemId = 1000;

        public static bool AlreadyFixed()
        {
            return typeof(PLFN).Assembly.GetType("PlanetFinderMod.ResourceList") != null;
        }

        private static bool IsVeinType(int id)
        {
            // Any id below 1000, including 0 and negatives, counts as a vein type.
            return id < FirstItemId;
        }

        private static bool PlanetHasFluid(PlanetData planet, int itemId)
        {
            // Item ids match either the planet's water item or any entry in gasItems; a null
            // gasItems matches nothing.
            return itemId >= FirstItemId && (planet.waterItemId == itemId
                || planet.gasItems != null && Array.IndexOf(planet.gasItems, itemId) >= 0);
        }

        [HarmonyPatch(typeof(UIPlanetFinderWindow), "IsTargetPlanet", typeof(PlanetListData), typeof(int)), HarmonyPrefix]
        static bool IsTargetPlanet(PlanetListData planetListData, int itemId, ref bool __result)
        {
            PlanetData data = planetListData.planetData;
            // Gas giants can match only through fluids; vein types additionally need the planet's
            // IsContainItem.
            __result = data != null && (PlanetHasFluid(data, itemId)
                || data.type != EPlanetType.Gas && IsVeinType(itemId) && planetListData.IsContainItem(itemId));
            return false;
        }

        [HarmonyPatch(typeof(PlanetListData), "IsCalculatedOrLoaded"), HarmonyPrefix]
        static bool IsCalculatedOrLoaded(PlanetListData __instance, ref bool __result)
        {
            // A planet counts as loaded once scanned, or when cached vein groups exist even if
            // unscanned.
            __result = __instance.planetData != null && __instance.planetData.scanned || __instance.cachedVeinGroups != null;
            return false;
        }

        [HarmonyPatch(typeof(PlanetListData), "VeinGroups"), HarmonyPrefix]
        static bool VeinGroups(PlanetListData __instance, ref VeinGroup[] __result)
        {
            PlanetData planet = __instance.planetData;
            // Scanned planets always use runtimeVeinGroups, so the cache is ignored once live data
            // exists.
            __result = planet != null && planet.scanned ? planet.runtimeVeinGroups : __instance.cachedVeinGroups;
            return false;
        }

        [HarmonyPatch(typeof(PlanetListData), "ItemCount"), HarmonyPrefix]
        static bool ItemCount(PlanetListData __instance, int itemId, ref long __result)
        {
            long total = 0;
            VeinGroup[] groups = __instance.VeinGroups();
            if (groups != null)
                for (int index = 1; index < groups.Length; index++)
                    if ((int)groups[index].type == itemId)
                    {
                        long amount = Math.Max(0L, groups[index].amount);
                        // Negative amounts count as 0, and the running total saturates at
                        // long.MaxValue instead of wrapping.
                        total = amount > long.MaxValue - total ? long.MaxValue : total + amount;
                    }
            __result = total;
            return false;
        }

        [HarmonyPatch(typeof(PlanetListData), "ItemCountSketch"), HarmonyPrefix]
        static bool ItemCountSketch(PlanetListData __instance, int itemId, ref int __result)
        {
            long total = 0;
            VeinGroup[] groups = __instance.VeinGroups();
            if (groups != null)
                for (int index = 1; index < groups.Length; index++)
                    if ((int)groups[index].type == itemId)
                        total = Math.Min(int.MaxValue, total + Math.Max(0, groups[index].count));
            __result = (int)total;
            return false;
        }

        [HarmonyPatch(typeof(UIPlanetFinderListItem), "OrbitalCollectorCount"), HarmonyPrefix]
        static bool OrbitalCollectorCount(PlanetListData ld, ref int __result)
        {
            int count = 0;
            foreach (PlanetData planet in UIPlanetFinderListItem.CollectPlanets(ld))
            {
                PlanetTransport transport = planet?.factory?.transport;
                StationComponent[] stations = transport?.stationPool;
                if (stations != null)
                    for (int index = 1, last = Math.Min(transport.stationCursor, stations.Length); index < last; index++)
                        if (stations[index] != null && stations[index].id == index && stations[index].isCollector) count++;
            }
            __result = count;
            return false;
        }

        [HarmonyPatch(typeof(UIPlanetFinderWindow), "SetupDistanceForSort"), HarmonyPrefix]
        static bool SetupDistanceForSort(PlanetListData d, int nearStar)
        {
            PlanetData planet = d.planetData;
            // A star-only entry borrows its first planet for position; without planets, the star's
            // own id is used with orbit 0 and id starId × 100.
            if (planet == null && d.starData != null && d.starData.planets != null && d.starData.planets.Length > 0)
                planet = d.starData.planets[0];
            // An entry with neither planet nor star is left unchanged.
            int star, orbit, id; if (planet != null) { star = planet.star.id; orbit = planet.index; id = planet.id; } else if (d.starData != null) { star = d.starData.id; orbit = 0; id = d.starData.id * 100; } else return false;
            int here = GameMain.localPlanet?.id ?? 0;
            string distance = "";
            int value;
            // Sort key: 0 for the current planet, orbit + 40 when id / 100 equals the current
            // planet's id / 100, and otherwise hundredths of a ly × 10000 + star × 100 + orbit, so
            // distance sorts before star. For example, 2.5 ly, star 7 and orbit 3 give 2500703 with
            // the text "  (2.5ly)".
            if (here == id) value = 0;
            else if (here / 100 == id / 100) value = orbit + 40;
            else
            {
                float ly = StarDistance.DistanceFromHere(star, nearStar);
                value = (int)(ly * 100) * 10000 + star * 100 + orbit;
                distance = $"  ({ly:F1}ly)";
            }
            d.distanceForSort = value;
            d.distanceStr = distance;
            return false;
        }
    }
}
