// Stand-in for the game's GameHistoryData and TechState (Assembly-CSharp): tech states, unlocked recipes and the upgrade values LogisticsHub reads.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class GameHistoryData
{
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public HashSet<int> recipeUnlocked = new HashSet<int>();
    public HashSet<int> itemUnlocked = new HashSet<int>();
    public float miningCostRate = 1f;
    public float miningSpeedScale = 1f;
    public float energyDamageScale = 1f;
    public int remoteStationExtraStorage;
    public bool logisticShipWarpDrive;

    // A new game: every tech of LDB.techs locked, at its first level, needing that level's hash.
    public void SetForNewGame()
    {
        techStates.Clear();
        recipeUnlocked.Clear();
        itemUnlocked.Clear();
        TechProto[] techs = LDB.techs != null ? LDB.techs.dataArray : null;
        if (techs == null) return;
        foreach (TechProto t in techs)
            if (t != null) techStates[t.ID] = new TechState(false, t.Level, t.MaxLevel, 0, t.GetHashNeeded(t.Level), 0);
    }

    // The host builds the saved history itself; importing takes it over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(GameHistoryData save)
    {
        techStates = new Dictionary<int, TechState>(save.techStates);
        recipeUnlocked = new HashSet<int>(save.recipeUnlocked);
        itemUnlocked = new HashSet<int>(save.itemUnlocked);
        miningCostRate = save.miningCostRate;
        miningSpeedScale = save.miningSpeedScale;
        energyDamageScale = save.energyDamageScale;
        remoteStationExtraStorage = save.remoteStationExtraStorage;
        logisticShipWarpDrive = save.logisticShipWarpDrive;
    }

    public TechState TechState(int techId)
    {
        TechState state;
        techStates.TryGetValue(techId, out state);
        return state;
    }

    public bool TechUnlocked(int techId)
    {
        TechState state;
        return techStates.TryGetValue(techId, out state) && state.unlocked;
    }

    // An item counts as unlocked once it is marked so or an unlocked recipe makes it.
    public bool ItemUnlocked(int itemId)
    {
        if (itemUnlocked.Contains(itemId)) return true;
        if (LDB.recipes == null) return false;
        foreach (int recipeId in recipeUnlocked)
        {
            RecipeProto recipe = LDB.recipes.Select(recipeId);
            if (recipe != null && recipe.Results != null && System.Array.IndexOf(recipe.Results, itemId) >= 0) return true;
        }
        return false;
    }
}

public struct TechState
{
    public bool unlocked;
    public int curLevel;
    public int maxLevel;
    public long hashUploaded;
    public long hashNeeded;
    public int uPointPerHash;
    public long unlockTick;

    public TechState(bool _unlocked, int _curLevel, int _maxLevel, long _hashUploaded, long _hashNeeded, int _uPointPerHash)
    {
        unlocked = _unlocked;
        curLevel = _curLevel;
        maxLevel = _maxLevel;
        hashUploaded = _hashUploaded;
        hashNeeded = _hashNeeded;
        uPointPerHash = _uPointPerHash;
        unlockTick = 0;
    }
}
