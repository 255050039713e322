// Stand-in for the game's proto database (Assembly-CSharp): LDB and the protos the fixes read.
using System.Collections.Generic;
using UnityEngine;

public class Proto
{
    public int ID;
    public string name;
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];

    public T Select(int id)
    {
        foreach (T proto in dataArray) if (proto.ID == id) return proto;
        return null;
    }
}

public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static ProtoSet<VegeProto> veges = new ProtoSet<VegeProto>();
}

public enum ERecipeType
{
    None = 0, Smelt = 1, Chemical = 2, Refine = 3, Assemble = 4, Particle = 5, Exchange = 6,
    PhotonStore = 7, Fractionate = 8, Research = 15
}

public class PrefabDesc
{
    public bool isStation, isVeinCollector, isCollectStation, isAssembler, isFieldGenerator;
    public ERecipeType assemblerRecipeType;
}

public class ItemProto : Proto
{
    public int[] Upgrades = new int[0];
    public long HeatValue;
    public int FuelType;
    public int ModelIndex;
    public PrefabDesc prefabDesc = new PrefabDesc();
    public Sprite iconSprite;
    public RecipeProto handcraft;
    public List<RecipeProto> handcrafts;
    public int handcraftProductCount;

    public bool canUpgrade => Upgrades != null && Upgrades.Length > 0;

    /// <summary>The neighbour in the Upgrades chain: upgrade > 0 goes up, below 0 down; itself at either end or when not in the chain.</summary>
    public ItemProto GetUpgradeItem(GameHistoryData history, int upgrade)
    {
        int at = System.Array.IndexOf(Upgrades, ID);
        if (at < 0 || upgrade == 0) return this;
        int next = at + (upgrade > 0 ? 1 : -1);
        return next >= 0 && next < Upgrades.Length ? LDB.items.Select(Upgrades[next]) ?? this : this;
    }
}

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public bool Handcraft;
    public int TimeSpend;
    public int[] Items = new int[0], ItemCounts = new int[0];
    public int[] Results = new int[0], ResultCounts = new int[0];
}

public class VegeProto : Proto
{
    public int ModelIndex;
    public int MiningEffect, MiningAudio;
    public int[] MiningItem = new int[0], MiningCount = new int[0];
}

/// <summary>A recipe's cycle as the factories run it, in ticks times 10000.</summary>
public class RecipeExecuteData
{
    public int timeSpend, extraTimeSpend;
}
