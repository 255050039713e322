namespace ModsPatch.Tests
{
    /// <summary>A fresh game for one test, with the plug-in loaded.</summary>
    internal static class World
    {
        /// <summary>One star (id 1) with one planet (id 101), its factory, and the main player standing on it.</summary>
        internal static GameData New()
        {
            Loaded.Ensure();
            var star = new StarData { id = 1, displayName = "Star" };
            var planet = new PlanetData { id = 101, star = star, displayName = "Planet" };
            star.planets = new[] { planet };
            var data = new GameData { galaxy = new GalaxyData { stars = new[] { star } }, history = new GameHistoryData(), localPlanet = planet };
            data.factories = new[] { new PlanetFactory(data, planet, 0) };
            data.mainPlayer = new Player { factory = data.factories[0], planetData = planet };
            GameMain.data = data;
            UIRoot.instance = new UIRoot();
            UIRoot.instance.uiGame.gameData = data;
            LDB.items.dataArray = new ItemProto[0];
            LDB.recipes.dataArray = new RecipeProto[0];
            LDB.veges.dataArray = new VegeProto[0];
            return data;
        }

        /// <summary>A fresh game whose player has an empty package of the given columns and size.</summary>
        internal static Player Player(int columns, int size)
        {
            Player player = New().mainPlayer;
            player.packageColCount = columns;
            player.package = new StorageComponent(size);
            return player;
        }

        /// <summary>Puts count of the item into one slot of a package.</summary>
        internal static void Put(StorageComponent package, int slot, int itemId, int count)
        {
            package.grids[slot].itemId = itemId;
            package.grids[slot].count = count;
        }
    }
}
