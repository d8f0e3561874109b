// Stand-in for the game's UIReplicatorWindow (Assembly-CSharp): the replicator listing the unlocked recipes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class UIReplicatorWindow : ManualBehaviour
{
    public List<RecipeProto> shownRecipes = new List<RecipeProto>();

    protected override void _OnOpen()
    {
        RefreshRecipeIcons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshRecipeIcons()
    {
        shownRecipes.Clear();
        var recipes = LDB.recipes != null ? LDB.recipes.dataArray : null;
        var h = GameMain.history;
        if (recipes == null || h == null || h.recipeUnlocked == null) return;
        foreach (var r in recipes)
            if (r != null && h.recipeUnlocked.Contains(r.ID)) shownRecipes.Add(r);
    }
}
