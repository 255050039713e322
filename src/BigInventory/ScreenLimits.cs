/*
 * Computes the largest inventory grid that fits the usable screen, in UI layout units. Available
 * takes a positive override pair first and otherwise measures the safe area. MaxColumns and
 * MaxRows turn those units into 50-unit cells after fixed margins, clamped to the native column
 * bounds, 100 rows and 400 cells. The Now variants read the delivery package's column count from
 * the main player, and Describe formats the resulting limits for display.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ModsPatch.BigInventory
{
    /// <summary>Separate, testable limit model: the inventory grid's maximum size follows the usable
    /// screen area instead of fixed caps.</summary>
    public static class ScreenLimits
    {
        public const int NativeMinColumns = 10, NativeMaxColumns = 30;
        public const int HardMaxRows = 100, MaxCells = 400;
        public const int EdgePixels = 8;

        // A positive override replaces the screen measurement with fixed layout units.
        public static bool Active;
        public static float OverrideUnitsWidth, OverrideUnitsHeight;

        /// <summary>
        /// Both overrides must be positive to count; otherwise the real screen is measured.
        /// </summary>
        public static bool Available(out float unitsWidth, out float unitsHeight)
        {
            unitsWidth = OverrideUnitsWidth;
            unitsHeight = OverrideUnitsHeight;
            if (unitsWidth > 0f && unitsHeight > 0f) return true;
            return ReadScreen(out unitsWidth, out unitsHeight);
        }
        /// <summary>
        /// Kept out of line so the Unity screen calls sit in a separate method body, compiled only
        /// when measuring is reached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool ReadScreen(out float unitsWidth, out float unitsHeight)
        {
            unitsWidth = unitsHeight = 0f;
            int pixelHeight = Screen.height;
            if (pixelHeight < 64) return false; // no usable screen yet
            // Example: a layout height of 1080 on a 2160-pixel screen gives 0.5 units per pixel,
            // so a 3840-pixel safe width becomes (3840-16)*0.5 = 1912 units.
            float unitsPerPixel = (float)UICanvasScalerHandler.uiLayoutHeight / pixelHeight;
            Rect safe = Screen.safeArea;
            unitsWidth = (safe.width - 2 * EdgePixels) * unitsPerPixel;
            unitsHeight = (safe.height - 2 * EdgePixels) * unitsPerPixel;
            return unitsWidth > 0f && unitsHeight > 0f;
        }
        static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
        static int Fit(float units, float fixedUnits)
        {
            // Can be negative on a small area; callers clamp the result.
            return (int)Math.Floor((units - fixedUnits) / 50f);
        }

        public static int MaxColumns(float unitsWidth, int deliveryColumns)
        {
            // Example: 1912 units with no delivery columns gives floor((1912-88)/50) = 36, clamped
            // to 30; with 2 delivery columns the fixed part becomes 88+106 = 194.
            return Clamp(Fit(unitsWidth, 88 + (deliveryColumns > 0 ? deliveryColumns * 50 + 6 : 0)),
                NativeMinColumns, NativeMaxColumns);
        }
        public static int MaxRows(float unitsHeight, int columns, int deliveryColumns)
        {
            int screen = Fit(unitsHeight, 126 + (deliveryColumns > 0 ? 26 : 0));
            // Rows are limited both by the screen and by 400 cells, and Math.Max guards against 0
            // columns. Example: 1060 units and 20 columns give min(floor(934/50) = 18, 20) = 18.
            return Clamp(Math.Min(screen, MaxCells / Math.Max(1, columns)), 1, HardMaxRows);
        }
        public static int MaxColumns(int deliveryColumns)
        {
            float width, height;
            return Available(out width, out height) ? MaxColumns(width, deliveryColumns) : NativeMaxColumns;
        }
        public static int MaxRows(int columns, int deliveryColumns)
        {
            // Without a measurable screen only the cell limit applies, for example 400/30 = 13
            // rows at 30 columns.
            float width, height;
            return Available(out width, out height)
                ? MaxRows(height, columns, deliveryColumns)
                : Clamp(MaxCells / Math.Max(1, columns), 1, HardMaxRows);
        }
        public static int MaxColumnsNow()
        {
            return MaxColumns(DeliveryColumnsNow());
        }
        public static int MaxRowsNow(int columns)
        {
            return MaxRows(columns, DeliveryColumnsNow());
        }
        static int DeliveryColumnsNow()
        {
            DeliveryPackage delivery = GameMain.mainPlayer?.deliveryPackage;
            // No player or package counts as 0, and the count is held to 0..5.
            return delivery != null ? Clamp(delivery.colCount, 0, 5) : 0;
        }

        public static string Describe(int deliveryColumns, int columns)
        {
            float width, height;
            if (!Available(out width, out height)) return "screen size unknown: native limits (columns 10-30, 400 slots)";
            // The pixel resolution is appended only when the real screen was measured.
            return Limits(width, height, deliveryColumns, columns)
                + (OverrideUnitsWidth > 0f && OverrideUnitsHeight > 0f ? "" : Resolution());
        }
        static string Limits(float w, float h, int deliveryColumns, int columns)
        {
            return string.Format("columns {0}-{1}, rows 1-{2} at {3} columns (400 slots max)",
                NativeMinColumns, MaxColumns(w, deliveryColumns), MaxRows(h, columns, deliveryColumns), columns);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string Resolution()
        {
            return string.Format(" on {0}x{1} px, UI layout {2}", Screen.width, Screen.height, UICanvasScalerHandler.uiLayoutHeight);
        }
    }
}
