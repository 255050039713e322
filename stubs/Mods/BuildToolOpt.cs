// Stand-in for the BuildToolOpt add-on (not served): its plug-in, the station replacement logic and
// the blueprint component action the fixes replace.
using System;
using BepInEx;
using UnityEngine;

namespace BuildToolOpt
{
    [BepInPlugin("starfi5h.plugin.BuildToolOpt", "BuildToolOpt", "1.2.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class ReplaceStationLogic
    {
        public static bool IsReplacing, ReplacingGhost;

        public class StationState
        {
            public long energy;
            public int warperCount, droneCount, shipCount;
            public StationStore[] storage;
        }

        /// <summary>Replaces a built station in place: its state is saved, its stock taken back, then loaded again.</summary>
        public static void ReplaceStation(BuildTool_Click tool, int stationId)
        {
            IsReplacing = true;
            PlanetTransport transport = tool.factory.transport;
            StationComponent station = transport.GetStationComponent(stationId);
            StationState state = SaveState(station);
            TakeBackItems_Station(transport, stationId, true);
            LoadState(station, ref state);
            IsReplacing = false;
        }

        /// <summary>Replaces a station ghost: nothing is stocked yet, so nothing is taken back.</summary>
        public static void ReplaceStationPrebuild(BuildTool_Click tool, int prebuildId)
        {
            IsReplacing = true;
            ReplacingGhost = true;
            tool.factory.prebuildPool[prebuildId].id = 0;
            IsReplacing = ReplacingGhost = false;
        }

        public static StationState SaveState(StationComponent station) => new StationState
        {
            energy = station.energy, warperCount = station.warperCount, droneCount = station.idleDroneCount,
            shipCount = station.idleShipCount, storage = (StationStore[])station.storage.Clone()
        };

        /// <summary>Takes the station's stock, drones, ships and warpers back into the player's package.</summary>
        public static void TakeBackItems_Station(PlanetTransport transport, int stationId, bool takeBackDrones)
        {
            StationComponent station = transport.GetStationComponent(stationId);
            for (int i = 0; i < station.storage.Length; i++)
            {
                RefundItem(station.storage[i].itemId, station.storage[i].count, station.storage[i].inc, station.entityId);
                station.storage[i].count = station.storage[i].inc = 0;
            }
            if (!takeBackDrones) return;
            RefundItem(5001, station.idleDroneCount, 0, station.entityId);
            RefundItem(5002, station.idleShipCount, 0, station.entityId);
            RefundItem(1210, station.warperCount, 0, station.entityId);
            station.idleDroneCount = station.idleShipCount = station.warperCount = 0;
        }

        public static void LoadState(StationComponent station, ref StationState state)
        {
            station.energy = state.energy;
            station.warperCount = state.warperCount;
            station.idleDroneCount = state.droneCount;
            station.idleShipCount = state.shipCount;
            Array.Copy(state.storage, station.storage, Math.Min(state.storage.Length, station.storage.Length));
        }

        /// <summary>Gives the items back to the main player's package, into its first matching or empty slot.</summary>
        public static void RefundItem(int itemId, int count, int inc, int entityId)
        {
            if (itemId > 0 && count > 0) GameMain.mainPlayer.package.AddItem(itemId, count, inc);
        }

        public static int GetOverlapStationEntityId(BuildTool_Click tool)
        {
            foreach (Collider collider in BuildTool._tmp_cols)
                if (collider != null && tool.player.planetData.physics.GetColliderData(collider, out ColliderData data)
                    && data.objType == EObjectType.Entity && tool.factory.entityPool[data.objId].stationId > 0) return data.objId;
            return 0;
        }

        public static int GetOverlapStationPrebuildId(BuildTool_Click tool)
        {
            foreach (Collider collider in BuildTool._tmp_cols)
                if (collider != null && tool.player.planetData.physics.GetColliderData(collider, out ColliderData data)
                    && data.objType == EObjectType.Prebuild && LDB.items.Select(tool.factory.prebuildPool[data.objId].protoId)?.prefabDesc.isStation == true) return data.objId;
            return 0;
        }
    }

    public static class UIBlueprintComponentItem_Patch
    {
        /// <summary>The add-on's action for a blueprint component: it refreshes the inspector.</summary>
        public static Action<int> GetAction(UIBlueprintInspector inspector) => itemId => inspector.Refresh(true, false, false, false);
    }
}
