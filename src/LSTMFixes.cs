/*
 * Replaces several lookups and the item/planet/station header in the LSTM traffic-log window with
 * versions that check bounds and identity before use. FindStation accepts a station only if it
 * sits at its own gid slot in the galactic pool. FindLoggedStation picks which end of a log entry
 * to resolve and also requires the station's planet to match the logged planet. The list-item
 * prefixes and the header redraw set their own result and return false, so the mod's original
 * bodies never run. The menu prefix only rewrites the selected option before the original handler
 * runs.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ModsPatch
{
    public static class LSTMFixes
    {
        public const string Target = "com.hetima.dsp.LSTM";
        /// <summary>
        /// Menu option values for the demand and supply filters; they sum to 9, which lets
        /// OnMenuSelect swap one for the other.
        /// </summary>
        private const int FilterDemandStation = 4;
        private const int FilterSupplyStation = 5;

        public static bool AlreadyFixed()
        {
            // Reflection probe: true when LSTMMod.Util declares FindLoggedStation in any
            // visibility, static or instance.
            return typeof(LSTMMod.Util).GetMethod("FindLoggedStation", AccessTools.all) != null;
        }

        public static StationComponent FindStation(GalacticTransport transport, int gid)
        {
            // Valid gids run from 1 to stationPool.Length - 1; gid 0, negative gids, out-of-range
            // gids or a missing pool all give null.
            if (transport?.stationPool == null || gid <= 0 || gid >= transport.stationPool.Length) return null;
            StationComponent station = transport.stationPool[gid];
            // A slot whose station carries a different gid is treated as empty, so stale or reused
            // slots are never returned.
            return station != null && station.gid == gid ? station : null;
        }

        public static StationComponent FindLoggedStation(GalacticTransport transport, LSTMMod.TrafficLogData log, bool demand)
        {
            if (log == null) return null;
            // Resolves the log's "from" end when the requested side matches the side the log was
            // recorded from. For example, demand=true with isFromDemand=false uses toStationGid
            // and toPlanet.
            bool current = demand == log.isFromDemand;
            StationComponent station = FindStation(transport, current ? log.fromStationGid : log.toStationGid);
            // A station found by gid is still rejected unless it lies on the planet stored in the
            // log.
            return station != null && station.planetId == (current ? log.fromPlanet : log.toPlanet) ? station : null;
        }

        [HarmonyPatch(typeof(LSTMMod.UILogListItem), "DemandStation"), HarmonyPrefix]
        static bool DemandStation(LSTMMod.UILogListItem __instance, ref StationComponent __result)
        {
            __result = FindLoggedStation(GameMain.data?.galacticTransport, __instance.logData, true);
            // Returning false skips the mod's own DemandStation, so __result is the only answer.
            return false;
        }

        [HarmonyPatch(typeof(LSTMMod.UILogListItem), "SupplyStation"), HarmonyPrefix]
        static bool SupplyStation(LSTMMod.UILogListItem __instance, ref StationComponent __result)
        {
            __result = FindLoggedStation(GameMain.data?.galacticTransport, __instance.logData, false);
            return false;
        }

        [HarmonyPatch(typeof(LSTMMod.UILogWindow), "OnMenuSelect"), HarmonyPrefix]
        static void OnMenuSelect(ref int obj, LSTMMod.UILogListItem ___menuTarget)
        {
            // Only logs recorded from the supply side have their demand/supply filter choice
            // swapped; other options and demand-side logs pass through unchanged.
            if ((obj == FilterDemandStation || obj == FilterSupplyStation)
                && ___menuTarget?.logData != null && !___menuTarget.logData.isFromDemand)
                obj = FilterDemandStation + FilterSupplyStation - obj;
        }

        [HarmonyPatch(typeof(LSTMMod.UILogWindow), "SetUpItemUI"), HarmonyPrefix]
        static bool SetUpItemUI(LSTMMod.UILogWindow __instance)
        {
            var self = __instance;
            // With no item selected, the item slot shows an empty circle, the default sprite and
            // no reset button.
            if (self.targetItemId <= 0)
            {
                self.itemCircle.fillAmount = 0;
                self.itemResetButton.gameObject.SetActive(false);
                self.itemImage.sprite = LSTMMod.UILogWindow.defaultItemSprite;
            }
            else
            {
                self.itemCircle.fillAmount = 1;
                self.itemResetButton.gameObject.SetActive(true);
                ItemProto item = LDB.items.Select(self.targetItemId);
                // An id with no ItemProto leaves whatever sprite was already shown.
                if (item != null) self.itemImage.sprite = item.iconSprite;
            }

            string planetText;
            string stationText = "";
            bool planetVisible = true;
            // A star filter takes precedence over a planet filter; the star name is followed by a
            // translated suffix.
            if (self.targetStarId != 0)
                planetText = (GameMain.galaxy?.StarById(self.targetStarId)?.displayName ?? "") + Localization.Translate("空格行星系");
            else if (self.targetPlanetId > 0)
                planetText = GameMain.galaxy?.PlanetById(self.targetPlanetId)?.displayName ?? "";
            else
            {
                // With neither star nor planet selected, the header shows the item name, or "All
                // Traffic Log" when no item is set, and the planet reset button is hidden.
                planetText = self.targetItemId == 0 ? "All Traffic Log" : (LDB.items.Select(self.targetItemId)?.name ?? "");
                planetVisible = false;
            }
            self.planetResetButton.gameObject.SetActive(planetVisible);

            // The station filter goes through the same checked lookup, so a stale gid shows no
            // station and hides its reset button.
            StationComponent station = self.targetStationGid != 0
                ? FindStation(UIRoot.instance?.uiGame?.gameData?.galacticTransport, self.targetStationGid) : null;
            if (station != null)
            {
                // Interstellar stations are labelled by gid, planetary ones by their local id.
                stationText = station.isStellar
                    ? Localization.Translate("星际站点号") + station.gid
                    : Localization.Translate("本地站点号") + station.id;
                // When a station is shown, the planet text is replaced by that station's planet
                // name in parentheses.
                planetText = "(" + GameMain.galaxy?.PlanetById(station.planetId)?.displayName + ")";
            }
            self.stationResetButton.gameObject.SetActive(station != null);

            Place(self.planetText, self.planetResetButton, planetText);
            Place(self.stationText, self.stationResetButton, stationText);
            return false;
        }

        static void Place(Text text, Component button, string value)
        {
            if (text == null) return;
            text.text = value;
            // Moves the reset button to the right of the text: half the text's preferred width
            // plus 18. For example, a width of 100 puts it at x = 68, with y kept.
            var buttonRect = (RectTransform)button.gameObject.transform;
            buttonRect.anchoredPosition = new Vector2(text.preferredWidth / 2 + 18, buttonRect.anchoredPosition.y);
        }
    }
}
