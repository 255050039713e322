/*
 * Tests how the player's package is sized: new-game defaults, resizing on load from config
 * entries, relayout bounded by the screen, tech unlocks, and the column and row limits
 * ScreenLimits derives from the screen or from override sizes. The add-on's config entries, the
 * Screen stub and the ScreenLimits overrides are static, so each test that sets them restores them
 * in finally.
 */
using System.IO;
using BepInEx.Configuration;
using ModsPatch.BigInventory;
using UnityEngine;
using Xunit;
using AddOn = DSPBigInventory.DSPBigInventory;

namespace ModsPatch.Tests
{
    public class BigInventoryTests
    {
        static void Config(int? columns, int? rows, int? delivery)
        {
            // A null argument leaves that config entry unset.
            AddOn.colCount = columns is int c ? new ConfigEntry<int>(c) : null;
            AddOn.rowCount = rows is int r ? new ConfigEntry<int>(r) : null;
            AddOn.DeliveryColCount = delivery is int d ? new ConfigEntry<int>(d) : null;
        }

        /// <summary>A saved package: column count, size, and one item in one slot.</summary>
        static Stream Save(int columns, int size, int slot)
        {
            // The save holds column count, slot count, then item id and count for every slot, with
            // five of 1101 in the chosen slot.
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(columns);
            writer.Write(size);
            for (int i = 0; i < size; i++) { writer.Write(i == slot ? 1101 : 0); writer.Write(i == slot ? 5 : 0); }
            // Rewound so Import reads from the start.
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void NewGameAndLoadPlanTheInventoryFromConfig()
        {
            Player player = World.Player(10, 100);
            player.SetForNewGame();
            // Without config the new game gets 16 columns, 224 slots and 5 delivery columns.
            Assert.Equal((16, 224, 5), (player.packageColCount, player.package.size, player.deliveryPackage.colCount));

            player = World.Player(10, 100);
            player.deliveryPackage.colCount = 3;
            Config(20, 12, 2);
            try
            {
                // A save smaller than the package the player has.
                string log = Loaded.Capture(() => player.Import(new BinaryReader(Save(10, 60, 2 * 10 + 5))));
                Assert.Equal((20, 240), (player.packageColCount, player.package.size));
                Assert.Equal(5, player.package.grids[2 * 20 + 5].count);
                // Delivery columns only grow.
                Assert.Equal(3, player.deliveryPackage.colCount);
                // The old shape 10x6 follows from 60 slots over 10 columns.
                Assert.Contains("BigInventory: inventory 10x6 -> 20x12", log);
            }
            finally { Config(null, null, null); }
        }

        [Fact]
        public void NarrowerScreenReLaysOutAndCutOffIsRefused()
        {
            Player player = World.Player(10, 100);
            // 20 columns beside 5 delivery columns, 14 rows.
            ScreenLimits.OverrideUnitsWidth = 344 + 20 * 50;
            ScreenLimits.OverrideUnitsHeight = 152 + 14 * 50;
            try
            {
                // The save has 30 columns and 5 rows; the screen allows only 20 columns, giving 20
                // by 14 rows, 280 slots, with the item still at row 2, column 3.
                player.Import(new BinaryReader(Save(30, 150, 2 * 30 + 3)));
                Assert.Equal((20, 280), (player.packageColCount, player.package.size));
                Assert.Equal(5, player.package.grids[2 * 20 + 3].count);

                // At 20 columns slot 15 is column 15, which a 10-column layout would cut off, so
                // the relayout returns false and nothing changes.
                World.Put(player.package, 15, 1101, 1);
                Assert.False(BigInventoryFixes.Relayout(player, 10, 14));
                Assert.Equal((20, 280, 1), (player.packageColCount, player.package.size, player.package.grids[15].count));
            }
            finally { ScreenLimits.OverrideUnitsWidth = ScreenLimits.OverrideUnitsHeight = 0; }
        }

        [Theory]
        [InlineData(5, 240)]
        [InlineData(32, 224)]
        [InlineData(7, 100)]
        public void TechUnlocksRunAndResizeOnlyForPackageTechs(int func, int size)
        {
            Player player = World.Player(10, 100);
            // The game's unlock of 5 adds five rows: 15 rows then stay, at 16 columns.
            GameMain.history.UnlockTechFunction(func, 5, 1);
            // Function 7 is not a package tech, so the size stays at 100.
            Assert.Equal(size, player.package.size);
        }

        [Fact]
        public void ScreenLimitsFromOverrideScreenOrNativeBounds()
        {
            (int width, int height, Rect safe, int layout) = (Screen.width, Screen.height, Screen.safeArea, UICanvasScalerHandler.uiLayoutHeight);
            try
            {
                // Height 0 means no screen, so fixed limits are used: 30 columns, 13 rows at 30
                // columns.
                Screen.height = 0;
                Assert.Equal((30, 13), (ScreenLimits.MaxColumns(2), ScreenLimits.MaxRows(30, 2)));
                Assert.StartsWith("screen size unknown", ScreenLimits.Describe(2, 30));

                // 900 layout units on 1080 pixels: 1586.7 x 886.7 units.
                (Screen.width, Screen.height, Screen.safeArea, UICanvasScalerHandler.uiLayoutHeight) = (1920, 1080, new Rect(0, 0, 1920, 1080), 900);
                // Five delivery columns take five package columns, 29 down to 24, and one row, 15
                // down to 14; at 30 columns the rows fall to 13.
                Assert.Equal((29, 24), (ScreenLimits.MaxColumns(0), ScreenLimits.MaxColumns(5)));
                Assert.Equal((15, 14, 13), (ScreenLimits.MaxRows(20, 0), ScreenLimits.MaxRows(20, 5), ScreenLimits.MaxRows(30, 0)));
                Assert.EndsWith(" on 1920x1080 px, UI layout 900", ScreenLimits.Describe(5, 20));

                (ScreenLimits.OverrideUnitsWidth, ScreenLimits.OverrideUnitsHeight) = (1000, 1060);
                Assert.Equal((18, 16), (ScreenLimits.MaxColumns(0), ScreenLimits.MaxColumns(2)));
                Assert.Equal((18, 18), (ScreenLimits.MaxRows(20, 0), ScreenLimits.MaxRows(20, 2)));
                Assert.Equal("columns 10-18, rows 1-18 at 20 columns (400 slots max)", ScreenLimits.Describe(0, 20));
            }
            finally
            {
                (Screen.width, Screen.height, Screen.safeArea, UICanvasScalerHandler.uiLayoutHeight) = (width, height, safe, layout);
                ScreenLimits.OverrideUnitsWidth = ScreenLimits.OverrideUnitsHeight = 0;
            }
        }
    }
}
