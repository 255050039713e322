/*
 * Checks the traffic-log window's station lookups, its right-click filter menu and its header.
 * Stations fills the galactic station pool with one local and one interstellar station. Item
 * builds a log entry from the first to the second, marked as recorded on the demand side or the
 * supply side. DemandStation and SupplyStation resolve the entry's gids through that pool, and
 * UILogWindow's menu and header read the same pool.
 */
using LSTMMod;
using UnityEngine;
using Xunit;

namespace ModsPatch.Tests
{
    public class LSTMTests
    {
        /// <summary>Station gid 1 on planet 101 (local id 1) and interstellar gid 2 on planet 201 (local id 3).</summary>
        static StationComponent[] Stations()
        {
            StationComponent[] pool = World.New().galacticTransport.stationPool;
            pool[1] = new StationComponent { id = 1, gid = 1, planetId = 101 };
            pool[2] = new StationComponent { id = 3, gid = 2, planetId = 201, isStellar = true };
            return pool;
        }

        static UILogListItem Item(bool fromDemand) => new UILogListItem
        {
            logData = new TrafficLogData { fromPlanet = 101, fromStationGid = 1, toPlanet = 201, toStationGid = 2, isFromDemand = fromDemand }
        };

        [Fact]
        public void LoggedStationsOnlyWhileStillAtTheirSlotAndPlanet()
        {
            StationComponent[] pool = Stations();
            UILogListItem demandSide = Item(true), supplySide = Item(false);
            // On a demand-side entry the from station is the demand station and the to station is
            // the supply station; a supply-side entry swaps the two.
            Assert.Same(pool[1], demandSide.DemandStation());
            Assert.Same(pool[2], demandSide.SupplyStation());
            Assert.Same(pool[2], supplySide.DemandStation());
            Assert.Same(pool[1], supplySide.SupplyStation());
            // Changing the slot's gid, then the logged planet, then the logged gid each makes the
            // lookup return null rather than some other station.
            pool[2].gid = 5;
            Assert.Null(demandSide.SupplyStation());
            demandSide.logData.fromPlanet = 102;
            Assert.Null(demandSide.DemandStation());
            demandSide.logData.toStationGid = 99;
            Assert.Null(demandSide.SupplyStation());
        }

        [Theory]
        [InlineData(true, 4, 1)]
        [InlineData(true, 5, 2)]
        [InlineData(false, 4, 2)]
        [InlineData(false, 5, 1)]
        public void MenuFilterIsSwappedForSupplySideLogs(bool fromDemand, int option, int gid)
        {
            Stations();
            var window = new UILogWindow();
            window.OnItemRightClick(Item(fromDemand));
            // Option 4 filters by the demand station and option 5 by the supply station. For a
            // supply-side entry they therefore pick the other gid: fromDemand false with option 4
            // gives gid 2.
            window.OnMenuSelect(option);
            Assert.Equal(gid, window.targetStationGid);
        }

        [Fact]
        public void HeaderShowsFiltersAndPlacesResetButtons()
        {
            // Moves the interstellar station onto planet 101 so that it matches the planet filter
            // used below.
            Stations()[2].planetId = 101;
            var icon = new Sprite();
            LDB.items.dataArray = new[] { new ItemProto { ID = 1001, name = "Iron ore", iconSprite = icon } };
            UILogWindow Draw(int item, int star, int planet, int gid)
            {
                var w = new UILogWindow { targetItemId = item, targetStarId = star, targetPlanetId = planet, targetStationGid = gid };
                ((RectTransform)w.planetResetButton.transform).anchoredPosition = new Vector2(0, 5);
                w.SetUpItemUI();
                return w;
            }
            bool Shown(UIButton b) => b.gameObject.activeSelf;

            UILogWindow all = Draw(0, 0, 0, 0);
            Assert.Equal((0f, false, UILogWindow.defaultItemSprite), (all.itemCircle.fillAmount, Shown(all.itemResetButton), all.itemImage.sprite));
            Assert.Equal(("All Traffic Log", false, "", false), (all.planetText.text, Shown(all.planetResetButton), all.stationText.text, Shown(all.stationResetButton)));
            var at = ((RectTransform)all.planetResetButton.transform).anchoredPosition;
            // With no filters the planet text is the 15-character "All Traffic Log", so the reset
            // button's x is 15 * 7 / 2 + 18 = 70.5.
            Assert.Equal((15 * 7 / 2f + 18, 5f), (at.x, at.y));

            UILogWindow item = Draw(1001, 0, 0, 3);
            Assert.Equal((1f, true, icon), (item.itemCircle.fillAmount, Shown(item.itemResetButton), item.itemImage.sprite));
            // Without a planet filter the station gid 3 is not shown, and the item's name takes
            // the planet text.
            Assert.Equal(("Iron ore", false, "", false), (item.planetText.text, Shown(item.planetResetButton), item.stationText.text, Shown(item.stationResetButton)));

            UILogWindow star = Draw(1001, 1, 101, 0);
            // With a star and a planet filter the planet text takes the star form and the planet
            // reset button is shown.
            Assert.Equal(("Star空格行星系", true), (star.planetText.text, Shown(star.planetResetButton)));
            Assert.Equal("Planet", Draw(0, 0, 101, 0).planetText.text);

            UILogWindow stellar = Draw(0, 0, 101, 2);
            // An interstellar station on the filtered planet shows the planet in brackets plus its
            // own station text. That text is 6 characters, which puts its reset button at 6 * 7 /
            // 2 + 18 = 39.
            Assert.Equal(("(Planet)", true, "星际站点号2", true), (stellar.planetText.text, Shown(stellar.planetResetButton), stellar.stationText.text, Shown(stellar.stationResetButton)));
            Assert.Equal(6 * 7 / 2f + 18, ((RectTransform)stellar.stationResetButton.transform).anchoredPosition.x);
            // A station without isStellar gets the local form of the text, with its local id 1.
            Assert.Equal("本地站点号1", Draw(0, 0, 101, 1).stationText.text);
        }
    }
}
