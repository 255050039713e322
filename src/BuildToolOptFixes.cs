/*
 * Replaces parts of ReplaceStationLogic with Harmony prefixes and finalizers. ReplaceStationStart
 * records which transport and station are being replaced. TakeBack uses that record to empty only
 * that station. The finalizers reset the record and the shared IsReplacing and ReplacingGhost
 * flags, even when the patched method throws. LoadState merges the saved state into the new
 * station through MergeStock and refunds whatever does not fit, while the overlap prefixes pick
 * the first station entity or station prebuild found in the collider buffer.
 */
using BuildToolOpt;
using HarmonyLib;
using System;
using UnityEngine;

namespace ModsPatch
{
    public static class BuildToolOptFixes
    {
        public const string Target = "starfi5h.plugin.BuildToolOpt";
        /// <summary>
        /// These are set by ReplaceStationStart and cleared by ReplaceStationEnd. TakeBack acts
        /// only when both match the station it is asked about.
        /// </summary>
        private static PlanetTransport replacingTransport; private static int replacingStationId;

        public static bool AlreadyFixed()
        {
            return typeof(ReplaceStationLogic).GetField("replacingTransport", AccessTools.all) != null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ReplaceStationLogic), "TakeBackItems_Station")]
        static bool TakeBack(PlanetTransport __0, int __1, ref bool __2)
        {
            PlanetTransport transport = __0;
            int stationId = __1;
            bool takeBackDrones = __2;
            // Every path returns false, so the patched body is always skipped. The clearing below
            // runs only for the recorded station, and only while a non-ghost replacement is
            // underway with drones to be taken back.
            if (!takeBackDrones || !ReplaceStationLogic.IsReplacing || ReplaceStationLogic.ReplacingGhost || transport != replacingTransport || stationId != replacingStationId)
                return false;
            __2 = false;
            StationComponent station = stationId == 0 ? null : transport.GetStationComponent(stationId);
            if (station == null || station.id != stationId) return false;
            // Count and inc are zeroed rather than refunded, and only slots holding a positive
            // count of a positive item id are touched.
            if (station.storage != null)
                for (int index = 0; index < station.storage.Length; index++)
                    if (station.storage[index].count > 0 && station.storage[index].itemId > 0)
                    {
                        station.storage[index].count = 0;
                        station.storage[index].inc = 0;
                    }
            station.idleDroneCount = 0;
            station.idleShipCount = 0;
            station.warperCount = 0;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.ReplaceStation))]
        static void ReplaceStationStart(BuildTool_Click tool, int stationId)
        {
            // This is captured before the replacement runs, so TakeBack, called during it, can
            // recognise the same transport and station id.
            replacingTransport = tool.factory.transport;
            replacingStationId = stationId;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.ReplaceStation))]
        static void ReplaceStationEnd()
        {
            // As a finalizer this runs even when ReplaceStation throws, so neither the flags nor
            // the recorded station outlive one replacement.
            ReplaceStationLogic.ReplacingGhost = false; ReplaceStationLogic.IsReplacing = false; replacingTransport = null; replacingStationId = 0;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.ReplaceStationPrebuild))]
        static void ReplacePrebuildEnd() { ReplaceStationLogic.ReplacingGhost = false; ReplaceStationLogic.IsReplacing = false; }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.GetOverlapStationEntityId))]
        static bool OverlapEntity(BuildTool_Click tool, ref int __result)
        {
            __result = 0;
            PlanetPhysics physics = tool.player.planetData.physics;
            Collider[] cols = BuildTool._tmp_cols;
            // The buffer is read up to its first null entry. The first entity collider whose
            // entity has a positive stationId wins, and 0 means none was found.
            for (int i = 0; i < cols.Length && cols[i] != null; i++)
            {
                ColliderData data;
                if (!physics.GetColliderData(cols[i], out data) || data.objType != EObjectType.Entity) continue;
                if (tool.factory.entityPool[data.objId].stationId <= 0) continue;
                __result = data.objId; break;
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.GetOverlapStationPrebuildId))]
        static bool OverlapPrebuild(BuildTool_Click tool, ref int __result)
        {
            __result = 0;
            PlanetPhysics physics = tool.player.planetData.physics;
            Collider[] cols = BuildTool._tmp_cols;
            for (int i = 0; i < cols.Length && cols[i] != null; i++)
            {
                ColliderData data;
                if (!physics.GetColliderData(cols[i], out data) || data.objType != EObjectType.Prebuild) continue;
                PrebuildData prebuild = tool.factory.prebuildPool[data.objId];
                if (prebuild.id != data.objId) continue;
                ItemProto item = LDB.items.Select(prebuild.protoId);
                // Vein collectors and collect stations are excluded even though their prefab is
                // marked as a station, and stale pool slots were already skipped above.
                if (item == null || !item.prefabDesc.isStation || item.prefabDesc.isVeinCollector || item.prefabDesc.isCollectStation) continue;
                __result = data.objId; break;
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ReplaceStationLogic), nameof(ReplaceStationLogic.LoadState))]
        static bool LoadState(StationComponent station, ref ReplaceStationLogic.StationState state)
        {
            station.energy = state.energy;
            int excess;
            // Each count becomes the saved value plus what the new station already holds, capped
            // by its room. The surplus is refunded under the item id passed beside it.
            station.warperCount = MergeStock(state.warperCount, station.warperCount, station.warperMaxCount, out excess);
            ReplaceStationLogic.RefundItem(1210, excess, 0, station.entityId);
            // Drone room is the length of workDroneDatas minus the drones at work, floored at 0.
            // Ship room is worked out the same way, but over at most 64 ship slots.
            station.idleDroneCount = MergeStock(state.droneCount, station.idleDroneCount, Math.Max(0, (station.workDroneDatas?.Length ?? 0) - station.workDroneCount), out excess);
            ReplaceStationLogic.RefundItem(5001, excess, 0, station.entityId);
            station.idleShipCount = MergeStock(state.shipCount, station.idleShipCount, Math.Max(0, Math.Min(64, station.workShipDatas?.Length ?? 0) - station.workShipCount), out excess);
            ReplaceStationLogic.RefundItem(5002, excess, 0, station.entityId);
            // Slots that both stations share take the saved count and inc, but not the itemId.
            // Saved slots beyond the new storage length are refunded in full.
            int common = Math.Min(station.storage.Length, state.storage.Length);
            for (int i = 0; i < common; i++) { station.storage[i].count = state.storage[i].count; station.storage[i].inc = state.storage[i].inc; }
            for (int i = common; i < state.storage.Length; i++) ReplaceStationLogic.RefundItem(state.storage[i].itemId, state.storage[i].count, state.storage[i].inc, station.entityId);
            return false;
        }

        public static int MergeStock(int saved, int added, int capacity, out int excess)
        {
            // Negative inputs count as 0, and the sum is kept in a long so that two large counts
            // cannot overflow. Example: saved 80, added 30 and capacity 100 give a total of 110,
            // which returns 100 with an excess of 10.
            long total = (long)Math.Max(0, saved) + Math.Max(0, added);
            int fit = (int)Math.Min(total, Math.Max(0, capacity));
            excess = (int)Math.Min(int.MaxValue, total - fit);
            return fit;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIBlueprintComponentItem_Patch), nameof(UIBlueprintComponentItem_Patch.GetAction))]
        static bool BlueprintComponentAction(UIBlueprintInspector inspector, ref Action<int> __result)
        { __result = BlueprintBuildingSwap.CreateAction(inspector); return false; }
    }
}
