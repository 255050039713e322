// Stand-in for the LSTM add-on (not served): its plug-in, traffic log entries, the log list item and
// the log window whose lookups and header the fixes replace.
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace LSTMMod
{
    [BepInPlugin("com.hetima.dsp.LSTM", "LSTM", "0.9.6")]
    public class LSTM : BaseUnityPlugin { }

    public static class Util { }

    public class TrafficLogData
    {
        public int fromPlanet, fromStationGid, toPlanet, toStationGid, itemId;
        public bool isFromDemand;
    }

    public class UILogListItem
    {
        public TrafficLogData logData;

        public StationComponent DemandStation() => GameMain.data.galacticTransport.stationPool[logData.isFromDemand ? logData.fromStationGid : logData.toStationGid];
        public StationComponent SupplyStation() => GameMain.data.galacticTransport.stationPool[logData.isFromDemand ? logData.toStationGid : logData.fromStationGid];
    }

    public class UILogWindow
    {
        public static Sprite defaultItemSprite = new Sprite();

        public int targetItemId, targetStarId, targetPlanetId, targetStationGid;
        public Image itemCircle = new Image(), itemImage = new Image();
        public UIButton itemResetButton = new UIButton(), planetResetButton = new UIButton(), stationResetButton = new UIButton();
        public Text planetText = new Text(), stationText = new Text();
        UILogListItem menuTarget;

        /// <summary>A right click on a log line opens the filter menu for it.</summary>
        public void OnItemRightClick(UILogListItem item) { menuTarget = item; }

        /// <summary>A menu entry on a log line: 4 filters by its "from" station, 5 by its "to" station.</summary>
        public void OnMenuSelect(int obj)
        {
            if (menuTarget == null) return;
            int gid = obj == 4 ? menuTarget.logData.fromStationGid : obj == 5 ? menuTarget.logData.toStationGid : 0;
            StationComponent[] pool = GameMain.data.galacticTransport.stationPool;
            StationComponent station = gid > 0 && gid < pool.Length ? pool[gid] : null;
            if (station == null) return;
            targetStationGid = station.gid;
            SetUpItemUI();
        }

        public void SetUpItemUI()
        {
            itemImage.sprite = targetItemId > 0 ? LDB.items.Select(targetItemId).iconSprite : defaultItemSprite;
            planetText.text = GameMain.galaxy.PlanetById(targetPlanetId).displayName;
            stationText.text = targetStationGid > 0 ? "#" + targetStationGid : "";
        }
    }
}
