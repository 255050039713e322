/*
 * Checks that six view methods on the star detail, planet detail and starmap views raise the
 * history's universe observe level while they draw and put it back afterwards, also when the
 * method throws. Show builds a view with or without data, invokes the named method by reflection
 * and reads the level the view recorded while drawing.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace ModsPatch.Tests
{
    public class AllPlanetInfoTests
    {
        /// <summary>
        /// Index 0-1 picks the star detail view, 2-3 the planet detail view, 4-5 the starmap, where
        /// 4 takes an int and 5 a star UI.
        /// </summary>
        static readonly string[] Methods = { "OnStarDataSet", "RefreshDynamicProperties", "OnPlanetDataSet", "RefreshDynamicProperties", "OnCursorFunction2Click", "OnStarClick" };

        /// <summary>Calls view method i on a view that can draw (ok) or throws; returns the level it drew at and what it threw.</summary>
        static (int drawnAt, Exception thrown) Show(int i, bool ok)
        {
            var star = ok ? new StarData() : null;
            var map = new UIStarmap { starUIs = ok ? new[] { new UIStarmapStar { star = star } } : new UIStarmapStar[0] };
            object view = i < 2 ? new UIStarDetail { star = star } : i < 4 ? new UIPlanetDetail { planet = ok ? new PlanetData() : null } : (object)map;
            // Without data, index 4 asks for entry 0 of an empty starUIs array and index 5 gets a
            // null star UI.
            object[] args = i == 4 ? new object[] { 0 } : i == 5 ? new object[] { ok ? map.starUIs[0] : null } : null;
            Exception thrown = null;
            // Invoke wraps what the method throws in TargetInvocationException, so the inner
            // exception is kept to check its type.
            try { AccessTools.Method(view.GetType(), Methods[i]).Invoke(view, args); }
            catch (TargetInvocationException e) { thrown = e.InnerException; }
            return ((int)AccessTools.Field(view.GetType(), "drawnAtLevel").GetValue(view), thrown);
        }

        [Fact]
        public void WithoutHistoryTheViewsRunWithoutTheHooks()
        {
            World.New().history = null;
            for (int i = 0; i < Methods.Length; i++)
                Assert.Equal((-1, (Exception)null), Show(i, true));
        }

        [Fact]
        public void ObserveLevelIsRestoredAfterEachViewMethodAlsoWhenItThrows()
        {
            GameHistoryData history = World.New().history;
            // Level 1 is the value that must come back after each call, while 4 is expected during
            // drawing.
            history.universeObserveLevel = 1;
            for (int i = 0; i < Methods.Length; i++)
            {
                Assert.Equal((4, (Exception)null), Show(i, true));
                Assert.Equal(1, history.universeObserveLevel);
                var (drawnAt, thrown) = Show(i, false);
                Assert.Equal(4, drawnAt);
                Assert.IsType(i == 4 ? typeof(IndexOutOfRangeException) : typeof(NullReferenceException), thrown);
                Assert.Equal(1, history.universeObserveLevel);
            }
        }
    }
}
