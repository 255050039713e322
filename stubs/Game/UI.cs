// Stand-in for the game's UI windows (Assembly-CSharp): plain fields, and the plain work of the
// methods the fixes call or wrap.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UIRoot
{
    public static UIRoot instance;
    public UIGame uiGame = new UIGame();
}

public class UIGame
{
    public GameData gameData;
    public UIReplicatorWindow replicator = new UIReplicatorWindow();
}

public class UIButton : MonoBehaviour
{
    public bool isPointerEnter;
}

public class ForgeTask
{
    public int recipeId, count, parentTaskIndex = -1;
}

public class MechaForge
{
    public Player player;
    public List<ForgeTask> tasks = new List<ForgeTask>();
    /// <summary>Recounts the tasks' surplus output, which this stand-in does not keep.</summary>
    public void CalculateExtra() { }

    /// <summary>How many times the package can pay for the recipe, at most maxShowing.</summary>
    public int PredictTaskCount(int recipeId, int maxShowing, bool ignoreTasks)
    {
        RecipeProto recipe = LDB.recipes.Select(recipeId);
        if (recipe == null) return 0;
        int n = maxShowing;
        for (int i = 0; i < recipe.Items.Length; i++)
            n = Math.Min(n, player.package.GetItemCount(recipe.Items[i]) / Math.Max(1, recipe.ItemCounts[i]));
        return n;
    }

    /// <summary>
    /// Appends the task, preceded by a child task for each input the package lacks and an item can
    /// be handcrafted for; the children point at the task by index.
    /// </summary>
    public ForgeTask AddTask(int recipeId, int count)
    {
        RecipeProto recipe = LDB.recipes.Select(recipeId);
        if (recipe == null || count <= 0) return null;
        var children = new List<ForgeTask>();
        for (int i = 0; i < recipe.Items.Length; i++)
        {
            int missing = recipe.ItemCounts[i] * count - player.package.GetItemCount(recipe.Items[i]);
            RecipeProto sub = LDB.items.Select(recipe.Items[i])?.handcraft;
            if (missing > 0 && sub != null) children.Add(new ForgeTask { recipeId = sub.ID, count = missing });
        }
        var task = new ForgeTask { recipeId = recipeId, count = count };
        int parent = tasks.Count + children.Count;
        foreach (ForgeTask child in children) { child.parentTaskIndex = parent; tasks.Add(child); }
        tasks.Add(task);
        return task;
    }
}

public class UIReplicatorWindow
{
    public bool active;
    public MechaForge mechaForge = new MechaForge();
    public RecipeProto selectedRecipe;
    public bool isInstantItem;
    public int refreshes;

    public void _OnOpen() { active = true; }
    public void OnTechUnlocked(int techId, int level, bool isNew) { refreshes++; }
    public void OnSelectedRecipeChange(bool forceRefresh) { refreshes++; }
}

public class UIStarDetail
{
    public StarData star;
    public Text nameText = new Text();
    /// <summary>The observe level the view was last drawn at (-1 without history).</summary>
    public int drawnAtLevel;

    public void OnStarDataSet() { drawnAtLevel = GameMain.history?.universeObserveLevel ?? -1; nameText.text = star.displayName; }
    void RefreshDynamicProperties() { drawnAtLevel = GameMain.history?.universeObserveLevel ?? -1; nameText.text = star.displayName + " (" + star.planets.Length + ")"; }
}

public class UIPlanetDetail
{
    public PlanetData planet;
    public Text nameText = new Text();
    /// <summary>The observe level the view was last drawn at (-1 without history).</summary>
    public int drawnAtLevel;

    public void OnPlanetDataSet() { drawnAtLevel = GameMain.history?.universeObserveLevel ?? -1; nameText.text = planet.displayName; }
    void RefreshDynamicProperties() { drawnAtLevel = GameMain.history?.universeObserveLevel ?? -1; nameText.text = planet.displayName + " " + planet.type; }
}

public class UIStarmapStar
{
    public StarData star;
}

public class UIStarmap
{
    public StarData focusStar;
    public UIStarmapStar[] starUIs = new UIStarmapStar[0];
    /// <summary>The observe level the map was last drawn at (-1 without history).</summary>
    public int drawnAtLevel;

    public void OnStarClick(UIStarmapStar star) { drawnAtLevel = GameMain.history?.universeObserveLevel ?? -1; focusStar = star.star; }
    void OnCursorFunction2Click(int obj) { drawnAtLevel = GameMain.history?.universeObserveLevel ?? -1; focusStar = starUIs[obj].star; }
}

public class UIBuildMenu
{
    public static int[,] protoIds = new int[16, 12];
    public int currentCategory;
    public UIButton[] childButtons = new UIButton[11];
}

public class UIBlueprintInspector
{
    public enum EUsage { Browser, Book, Paste }

    public BlueprintData blueprint;
    public EUsage usage;
    public BuildTool_BlueprintPaste pasteBuildTool;
    public int refreshes;

    public void Refresh(bool refreshComponent, bool refreshDesc, bool refreshIcons, bool refreshPreview) { refreshes++; }
}
