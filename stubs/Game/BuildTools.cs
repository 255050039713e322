// Stand-in for the game's build tools (Assembly-CSharp). The methods the transpilers rewrite hold,
// once, the IL their Il.Require counts, inside a body doing the method's plain work.
using System.Collections.Generic;
using UnityEngine;

public enum EBuildCondition { Ok = 0, Collide = 1, NotEnoughItem = 3, FieldGeneratorLimit = 41 }

public class BuildPreview
{
    public ItemProto item;
    public int objId;
    public EBuildCondition condition;
}

public class BuildTool
{
    public static Collider[] _tmp_cols = new Collider[256];
    public PlanetFactory factory;
    public Player player;

    /// <summary>An entity for a positive id, a prebuild for a negative one.</summary>
    public ItemProto GetItemProto(int objId)
    {
        if (objId > 0 && objId < factory.entityPool.Length) return LDB.items.Select(factory.entityPool[objId].protoId);
        if (objId < 0 && -objId < factory.prebuildPool.Length) return LDB.items.Select(factory.prebuildPool[-objId].protoId);
        return null;
    }

    protected static bool IsFieldGenerator(BuildPreview preview) => preview.item?.prefabDesc.isFieldGenerator == true;
}

public class BuildTool_Click : BuildTool
{
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
    public string cursorText;

    /// <summary>A planet holds at most 80 field generators; the cursor shows the count.</summary>
    public bool CheckBuildConditions()
    {
        bool ok = true;
        foreach (BuildPreview preview in buildPreviews)
        {
            if (!IsFieldGenerator(preview)) continue;
            int count = factory.defenseSystem.fieldGenerators.count;
            cursorText = string.Format("{0} / 80", count);
            if (count >= 80)
            {
                preview.condition = EBuildCondition.FieldGeneratorLimit;
                ok = false;
            }
        }
        return ok;
    }
}

public class BuildTool_BlueprintPaste : BuildTool
{
    public List<BuildPreview> bpPool = new List<BuildPreview>();
    public int resets;

    public bool CheckBuildConditions()
    {
        bool ok = true;
        int count = factory.defenseSystem.fieldGenerators.count;
        foreach (BuildPreview preview in bpPool)
        {
            if (!IsFieldGenerator(preview)) continue;
            if (count >= 80)
            {
                preview.condition = EBuildCondition.FieldGeneratorLimit;
                ok = false;
            }
            count++;
        }
        return ok;
    }

    public void ResetStates() { resets++; }
}

public class BuildTool_Upgrade : BuildTool
{
    public int upgradeLevel;
    public List<int> objIds = new List<int>();
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();

    /// <summary>Offers each object under the cursor whose item has an upgrade chain to move along.</summary>
    public void DeterminePreviews()
    {
        buildPreviews.Clear();
        if (upgradeLevel > 0)
            foreach (int objId in objIds)
            {
                ItemProto item = GetItemProto(objId);
                if (item != null && item.Upgrades.Length > 0) buildPreviews.Add(new BuildPreview { item = item, objId = objId });
            }
        else if (upgradeLevel < 0)
            foreach (int objId in objIds)
            {
                ItemProto item = GetItemProto(objId);
                if (item != null && item.Upgrades.Length > 0) buildPreviews.Add(new BuildPreview { item = item, objId = objId });
            }
    }
}

public class PlayerAction_Build
{
    public Player player;
    public PlanetFactory factory;

    /// <summary>Turns the object into the next item of its chain, up or down; itemId is the new item.</summary>
    public bool DoUpgradeObject(int objId, int grade, int upgrade, out int itemId)
    {
        itemId = 0;
        ItemProto item = objId > 0 ? LDB.items.Select(factory.entityPool[objId].protoId)
            : LDB.items.Select(factory.prebuildPool[-objId].protoId);
        if (item == null || !item.canUpgrade) return false;
        ItemProto target = item.GetUpgradeItem(GameMain.history, upgrade);
        if (target == null || target == item) return false;
        itemId = target.ID;
        if (objId > 0) factory.entityPool[objId].protoId = (short)target.ID;
        else factory.prebuildPool[-objId].protoId = (short)target.ID;
        return true;
    }
}

public class BlueprintBuilding
{
    public short itemId, modelIndex;
    public int recipeId;
}

public class BlueprintData
{
    public BlueprintBuilding[] buildings = new BlueprintBuilding[0];
}
