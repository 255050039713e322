// Stand-in for the game (Assembly-CSharp, global namespace): the game's global state, the player, its
// packages and collections. Plain fields; the methods the fixes call do their real work.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static long gameTick;
    public static Player mainPlayer => data?.mainPlayer;
    public static GameHistoryData history => data?.history;
    public static GalaxyData galaxy => data?.galaxy;
    public static PlanetData localPlanet => data?.localPlanet;
}

public class GameData
{
    public Player mainPlayer;
    public GameHistoryData history;
    public GalaxyData galaxy;
    public PlanetData localPlanet;
    public PlanetFactory[] factories = new PlanetFactory[0];
    public SpaceSector spaceSector = new SpaceSector();
    public GalacticTransport galacticTransport = new GalacticTransport();
    public DysonSphere[] dysonSpheres = new DysonSphere[0];
    public ProductionStatistics statistics = new ProductionStatistics();
}

public class SpaceSector
{
    public SkillSystem skillSystem = new SkillSystem();
}

public class GalaxyData
{
    public StarData[] stars = new StarData[0];
    public int starCount => stars.Length;

    public StarData StarById(int starId) => starId >= 1 && starId <= stars.Length ? stars[starId - 1] : null;

    /// <summary>Planet ids are star id * 100 + planet index + 1.</summary>
    public PlanetData PlanetById(int planetId)
    {
        StarData star = StarById(planetId / 100);
        int index = planetId % 100 - 1;
        return star?.planets != null && index >= 0 && index < star.planets.Length ? star.planets[index] : null;
    }
}

public class StarData
{
    public int id, index;
    public string displayName;
    public PlanetData[] planets = new PlanetData[0];
}

public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }

public class PlanetData
{
    public int id, index;
    public string displayName;
    public StarData star;
    public EPlanetType type;
    public int waterItemId;
    public int[] gasItems;
    public bool scanned;
    public VeinGroup[] runtimeVeinGroups;
    public PlanetFactory factory;
    public PlanetPhysics physics = new PlanetPhysics();
}

public enum EVeinType { None, Iron, Copper, Silicium, Titanium, Stone, Coal, Oil, Fireice, Diamond, Fractal, Crysrub, Grat, Bamboo, Mag }

public struct VeinGroup
{
    public EVeinType type;
    public int count;
    public long amount;
}

public class GameHistoryData
{
    public int universeObserveLevel;

    /// <summary>Applies a tech's function; 5 grows the player's package by value rows.</summary>
    public void UnlockTechFunction(int func, double value, int level)
    {
        Player player = GameMain.mainPlayer;
        if (func == 5 && player != null) player.package.SetSize(player.package.size + (int)value * player.packageColCount);
    }
}

public class Player
{
    public PlanetFactory factory;
    public PlanetData planetData;
    public Mecha mecha = new Mecha();
    public StorageComponent package = new StorageComponent(100);
    public int packageColCount = 10;
    public DeliveryPackage deliveryPackage = new DeliveryPackage();
    public PackageUtility packageUtility;
    public int inhandItemId, inhandItemCount;
    public VegetableCollection vegetableCollection = new VegetableCollection();

    public Player() { packageUtility = new PackageUtility(this); }

    public int GetPackageColumnCount() => packageColCount;

    /// <summary>Tells the inventory views that the package or the delivery package changed size; none listen here.</summary>
    public void OnPackageSizeChange() { }

    /// <summary>Reads the saved package: its column count, size and each slot.</summary>
    public void Import(System.IO.BinaryReader r)
    {
        packageColCount = r.ReadInt32();
        package = new StorageComponent(r.ReadInt32());
        for (int i = 0; i < package.size; i++)
        {
            package.grids[i].itemId = r.ReadInt32();
            package.grids[i].count = r.ReadInt32();
        }
    }

    /// <summary>A new game starts with an empty 10-column, 100-slot package.</summary>
    public void SetForNewGame()
    {
        packageColCount = 10;
        package = new StorageComponent(100);
    }
}

public class Mecha
{
    public double coreEnergy;
    public Vector3 skillCastRightL;

    /// <summary>Takes what energy the core has towards the request; ratio is the share it could give.</summary>
    public void QueryEnergy(double energy, out double energyGet, out float ratio)
    {
        energyGet = Math.Min(energy, Math.Max(0, coreEnergy));
        ratio = energy > 0 ? (float)(energyGet / energy) : 1f;
    }

    /// <summary>Feeds the energy statistics, which this stand-in does not keep.</summary>
    public void MarkEnergyChange(int func, double change) { }
}

public class StorageComponent
{
    public struct GRID
    {
        public int itemId, filter, count, inc;
    }

    public int size;
    public GRID[] grids;

    public StorageComponent(int size)
    {
        this.size = size;
        grids = new GRID[size];
    }

    public int GetItemCount(int itemId)
    {
        int n = 0;
        for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) n += grids[i].count;
        return n;
    }

    /// <summary>Takes up to count of the item, last slots first; returns the count taken.</summary>
    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int taken = 0;
        for (int i = size - 1; i >= 0 && taken < count; i--)
        {
            if (grids[i].itemId != itemId || grids[i].count <= 0) continue;
            int n = Math.Min(count - taken, grids[i].count);
            int slotInc = grids[i].inc * n / grids[i].count;
            grids[i].count -= n;
            grids[i].inc -= slotInc;
            inc += slotInc;
            taken += n;
            if (grids[i].count == 0) { grids[i].inc = 0; if (grids[i].filter == 0) grids[i].itemId = 0; }
        }
        if (taken > 0) NotifyStorageChange();
        return taken;
    }

    /// <summary>Adds the items to the slot already holding the item, else to the first empty one; false when there is none.</summary>
    public bool AddItem(int itemId, int count, int inc)
    {
        int slot = Array.FindIndex(grids, g => g.itemId == itemId);
        if (slot < 0) slot = Array.FindIndex(grids, g => g.itemId == 0 && g.filter == 0);
        if (slot < 0) return false;
        grids[slot].itemId = itemId;
        grids[slot].count += count;
        grids[slot].inc += inc;
        NotifyStorageChange();
        return true;
    }

    /// <summary>Grows the package to newSize slots; a smaller size is ignored.</summary>
    public void SetSize(int newSize)
    {
        if (newSize <= size) return;
        Array.Resize(ref grids, newSize);
        size = newSize;
        NotifyStorageSizeChange();
    }

    /// <summary>Grows the package and widens its rows from oldCols to newCols, each slot keeping its row and column.</summary>
    public void SetSize(int newSize, int oldCols, int newCols)
    {
        var moved = new GRID[Math.Max(newSize, size)];
        for (int i = 0; i < size; i++) moved[i / oldCols * newCols + i % oldCols] = grids[i];
        grids = moved;
        size = moved.Length;
        NotifyStorageSizeChange();
    }

    // The package's cached flags and its listeners (the UI) are not stood in for.
    public void ResetOptimizationFlags() { }
    public void NotifyStorageChange() { }
    public void NotifyStorageSizeChange() { }
}

public class DeliveryPackage
{
    public const int MaxColumns = 5;

    public struct GRID
    {
        public int itemId, count, inc;
    }

    public bool unlocked;
    public int colCount, rowCount = 2;
    public GRID[] grids = new GRID[MaxColumns * 2];

    /// <summary>Slots are laid out MaxColumns to a row; only the unlocked columns and rows are in use.</summary>
    public bool IsGridActive(int index) => index % MaxColumns < colCount && index / MaxColumns < rowCount;
}

public class PackageUtility
{
    readonly Player player;
    public PackageUtility(Player player) { this.player = player; }

    /// <summary>
    /// Takes up to count of itemId from the main package, then from the active delivery slots; on
    /// return count holds what was taken and inc its spray points.
    /// </summary>
    public void TryTakeItemFromAllPackages(ref int itemId, ref int count, ref int inc, bool useBan = false)
    {
        int want = count;
        int taken = player.package.TakeItem(itemId, want, out inc);
        DeliveryPackage delivery = player.deliveryPackage;
        if (delivery != null && delivery.unlocked)
            for (int i = 0; i < delivery.grids.Length && taken < want; i++)
            {
                if (!delivery.IsGridActive(i) || delivery.grids[i].itemId != itemId || delivery.grids[i].count <= 0) continue;
                int n = Math.Min(want - taken, delivery.grids[i].count);
                int slotInc = delivery.grids[i].inc * n / delivery.grids[i].count;
                delivery.grids[i].count -= n;
                delivery.grids[i].inc -= slotInc;
                inc += slotInc;
                taken += n;
            }
        count = taken;
    }
}

public class VegetableCollection
{
    public Dictionary<int, int> playerVegeDict = new Dictionary<int, int>();

    public void AddVegeToPlayer(int vegeProtoId, int count = 1)
    {
        playerVegeDict.TryGetValue(vegeProtoId, out int n);
        playerVegeDict[vegeProtoId] = n + count;
    }
}

public static class Localization
{
    public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
    public static string Translate(string key) => Strings.TryGetValue(key, out string s) ? s : key;
}

public static class UICanvasScalerHandler
{
    public static int uiLayoutHeight = 900;
}

public struct CombineKey
{
    public int keyCode;
    public byte modifier;

    public CombineKey(int keyCode, byte modifier = 0) { this.keyCode = keyCode; this.modifier = modifier; }

    public bool IsNull() => keyCode == 0 && modifier == 0;

    /// <summary>True on the frame the key goes down with its modifiers (1 shift, 2 control, 4 alt) held.</summary>
    public bool GetKeyDown()
    {
        if (IsNull() || !Input.GetKeyDown((KeyCode)keyCode)) return false;
        return ((modifier & 1) == 0 || Input.GetKey(KeyCode.LeftShift))
            && ((modifier & 2) == 0 || Input.GetKey(KeyCode.LeftControl))
            && ((modifier & 4) == 0 || Input.GetKey(KeyCode.LeftAlt));
    }
}

public static class VFInput
{
    /// <summary>The player's own bindings by built-in key id; a null key keeps the default.</summary>
    public static CombineKey[] override_keys = new CombineKey[256];
}

public static class VFEffectEmitter
{
    public static readonly List<int> Emitted = new List<int>();
    public static void Emit(int effectId, Vector3 pos, Quaternion rot) { Emitted.Add(effectId); }
}

public static class VFAudio
{
    public static readonly List<int> Played = new List<int>();
    public static void Create(int audioId, Transform follow, Vector3 pos, bool play = true) { if (play) Played.Add(audioId); }
}
