/*
 * Replaces parts of BuildToolOpt's station replacement so stock moves from the old station to the
 * new one and the replacement flags are cleared. ReplaceStationStart records which transport and
 * station are being replaced, and TakeBack zeroes only that station's stock. LoadState merges the
 * saved state into the new station and refunds whatever no longer fits. The finalizers reset the
 * flags and the record even when an exception is thrown. The overlap lookups pick the first
 * station entity or station prebuild found in BuildTool._tmp_cols.
 */
using System;
using HarmonyLib;
using BuildToolOpt;
using UnityEngine;

namespace ModsPatch;

public static class BuildToolOptFixes
{
    public const string Target = "starfi5h.plugin.BuildToolOpt";
    /// <summary>
    /// Set by ReplaceStationStart and cleared by ReplaceStationEnd. TakeBack acts only on this
    /// transport and station id.
    /// </summary>
    private static PlanetTransport replacingTransport;
    private static int replacingStationId;

    public static bool AlreadyFixed() =>
        AccessTools.Field(typeof(ReplaceStationLogic), "replacingTransport") != null;

    [HarmonyPrefix, HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.TakeBackItems_Station))]
    private static bool TakeBack(PlanetTransport __0, int __1, ref bool __2)
    {
        // The plugin's method never runs. This prefix acts only while a non-ghost replace is in
        // progress, __2 is true and the call targets the recorded station.
        if (!__2 || !ReplaceStationLogic.IsReplacing || ReplaceStationLogic.ReplacingGhost
            || __0 != replacingTransport || __1 != replacingStationId)
            return false;
        // Clears __2 for the caller, then zeroes the station's stored items, drones, ships and
        // warpers in place.
        __2 = false;
        StationComponent station = __1 == 0 ? null : __0.GetStationComponent(__1);
        // Stops here for id 0, a missing station, or a pool slot whose id no longer matches.
        if (station == null || station.id != __1) return false;
        if (station.storage != null)
            for (int i = 0; i < station.storage.Length; i++)
                if (station.storage[i].count > 0 && station.storage[i].itemId > 0)
                {
                    station.storage[i].count = 0;
                    station.storage[i].inc = 0;
                }
        station.idleDroneCount = 0;
        station.idleShipCount = 0;
        station.warperCount = 0;
        return false;
    }

    /// <summary>
    /// This is a void prefix, so the plugin's ReplaceStation always runs after the record is made.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.ReplaceStation))]
    private static void ReplaceStationStart(BuildTool_Click tool, int stationId)
    {
        replacingTransport = tool.factory.transport;
        replacingStationId = stationId;
    }

    /// <summary>
    /// Finalizers run even when ReplaceStation throws, so the flags and the record never stay set
    /// afterwards.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.ReplaceStation))]
    private static void ReplaceStationEnd()
    {
        ReplaceStationLogic.ReplacingGhost = false;
        ReplaceStationLogic.IsReplacing = false;
        replacingTransport = null;
        replacingStationId = 0;
    }

    [HarmonyFinalizer, HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.ReplaceStationPrebuild))]
    private static void ReplacePrebuildEnd()
    {
        ReplaceStationLogic.ReplacingGhost = false;
        ReplaceStationLogic.IsReplacing = false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.GetOverlapStationEntityId))]
    private static bool OverlapEntity(BuildTool_Click tool, ref int __result)
    {
        __result = 0;
        PlanetPhysics physics = tool.player.planetData.physics;
        Collider[] colliders = BuildTool._tmp_cols;
        int index;
        ColliderData data = default;
        // Scans until the array ends or hits its first null entry, and returns the first entity
        // with a stationId. 0 means none was found.
        for (index = 0; index < colliders.Length && colliders[index] != null; index++)
            if (physics.GetColliderData(colliders[index], out data)
                && data.objType == EObjectType.Entity
                && tool.factory.entityPool[data.objId].stationId > 0)
            {
                __result = data.objId;
                break;
            }
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.GetOverlapStationPrebuildId))]
    private static bool OverlapPrebuild(BuildTool_Click tool, ref int __result)
    {
        __result = 0;
        PlanetPhysics physics = tool.player.planetData.physics;
        Collider[] colliders = BuildTool._tmp_cols;
        int index;
        ColliderData data = default;
        for (index = 0; index < colliders.Length && colliders[index] != null; index++)
            if (physics.GetColliderData(colliders[index], out data)
                && data.objType == EObjectType.Prebuild)
            {
                PrebuildData prebuild = tool.factory.prebuildPool[data.objId];
                // The pool slot's id must equal the collider's object id. Only station items that
                // are neither vein collectors nor collect stations count.
                if (prebuild.id == data.objId)
                {
                    ItemProto item = LDB.items.Select(prebuild.protoId);
                    if (item != null && item.prefabDesc.isStation
                        && !item.prefabDesc.isVeinCollector && !item.prefabDesc.isCollectStation)
                    {
                        __result = data.objId;
                        break;
                    }
                }
            }
        return false;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.LoadState))]
    private static bool LoadState(StationComponent station, ref ReplaceStationLogic.StationState state)
    {
        // Each count is the saved value plus what the new station already holds, capped at its
        // room. The excess is refunded to the station's entity.
        station.energy = state.energy;
        station.warperCount = MergeStock(state.warperCount, station.warperCount,
            station.warperMaxCount, out int warpers);
        ReplaceStationLogic.RefundItem(1210, warpers, 0, station.entityId);
        // Drone room is the workDroneDatas length minus working drones. Ship room is at most 64
        // minus working ships.
        station.idleDroneCount = MergeStock(state.droneCount, station.idleDroneCount,
            Math.Max(0, (station.workDroneDatas?.Length ?? 0) - station.workDroneCount), out int drones);
        ReplaceStationLogic.RefundItem(5001, drones, 0, station.entityId);
        station.idleShipCount = MergeStock(state.shipCount, station.idleShipCount,
            Math.Max(0, Math.Min(64, station.workShipDatas?.Length ?? 0) - station.workShipCount), out int ships);
        ReplaceStationLogic.RefundItem(5002, ships, 0, station.entityId);
        // Slots present in both keep the saved count and inc. Saved slots past the new storage
        // length are refunded whole.
        int kept = Math.Min(station.storage.Length, state.storage.Length);
        for (int i = 0; i < kept; i++)
        {
            station.storage[i].count = state.storage[i].count;
            station.storage[i].inc = state.storage[i].inc;
        }
        for (int i = kept; i < state.storage.Length; i++)
            ReplaceStationLogic.RefundItem(state.storage[i].itemId, state.storage[i].count,
                state.storage[i].inc, station.entityId);
        return false;
    }

    /// <summary>
    /// Inputs below zero count as zero, and the sum is done in long so it cannot overflow. Example:
    /// saved 80, added 30, capacity 100 keeps 100 with excess 10.
    /// </summary>
    public static int MergeStock(int saved, int added, int capacity, out int excess)
    {
        long total = (long)Math.Max(0, saved) + Math.Max(0, added);
        int kept = (int)Math.Min(total, Math.Max(0, capacity));
        excess = (int)Math.Min(int.MaxValue, total - kept);
        return kept;
    }
}
