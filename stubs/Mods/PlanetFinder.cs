// Stand-in for the PlanetFinder add-on (not served): its plug-in, planet list entries, the finder
// window's matching and sort key, and its star distances.
using System;
using System.Collections.Generic;
using BepInEx;

namespace PlanetFinderMod
{
    [BepInPlugin("com.hetima.dsp.PlanetFinder", "PlanetFinder", "1.3.2")]
    public class PLFN : BaseUnityPlugin { }

    public class PlanetListData
    {
        public PlanetData planetData;
        public StarData starData;
        public VeinGroup[] cachedVeinGroups;
        public int distanceForSort = -1;
        public string distanceStr;

        public bool IsContainItem(int itemId) => ItemCount(itemId) > 0;
        public bool IsCalculatedOrLoaded() => planetData != null && planetData.scanned;
        public VeinGroup[] VeinGroups() => planetData?.runtimeVeinGroups;

        public long ItemCount(int itemId)
        {
            long total = 0;
            VeinGroup[] groups = VeinGroups();
            if (groups != null) foreach (VeinGroup group in groups) if ((int)group.type == itemId) total += group.amount;
            return total;
        }

        public int ItemCountSketch(int itemId)
        {
            int total = 0;
            VeinGroup[] groups = VeinGroups();
            if (groups != null) foreach (VeinGroup group in groups) if ((int)group.type == itemId) total += group.count;
            return total;
        }
    }

    public class UIPlanetFinderWindow
    {
        public bool IsTargetPlanet(PlanetListData planetListData, int itemId) =>
            planetListData.planetData.waterItemId == itemId || planetListData.IsContainItem(itemId);

        public void SetupDistanceForSort(PlanetListData d, int nearStar)
        {
            float ly = StarDistance.DistanceFromHere(d.planetData.star.id, nearStar);
            d.distanceForSort = (int)(ly * 10000) + d.planetData.index;
            d.distanceStr = $"  ({ly:F1}ly)";
        }
    }

    public class UIPlanetFinderListItem
    {
        /// <summary>The planets an entry stands for: its planet, or every planet of its star.</summary>
        public static IEnumerable<PlanetData> CollectPlanets(PlanetListData ld)
        {
            if (ld.planetData != null) return new[] { ld.planetData };
            return ld.starData?.planets ?? new PlanetData[0];
        }

        public int OrbitalCollectorCount(PlanetListData ld)
        {
            int count = 0;
            foreach (PlanetData planet in CollectPlanets(ld))
                foreach (StationComponent station in planet.factory.transport.stationPool)
                    if (station != null && station.isCollector) count++;
            return count;
        }
    }

    public static class StarDistance
    {
        /// <summary>Star positions in light years, by star id.</summary>
        public static readonly Dictionary<int, UnityEngine.Vector3> Positions = new Dictionary<int, UnityEngine.Vector3>();

        /// <summary>Light years from the star the player is near to the given star.</summary>
        public static float DistanceFromHere(int starId, int nearStarId)
        {
            if (!Positions.TryGetValue(starId, out var to) || !Positions.TryGetValue(nearStarId, out var from)) return 0f;
            return (to - from).magnitude;
        }
    }
}
