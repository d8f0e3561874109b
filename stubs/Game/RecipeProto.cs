// Stand-in for the game's RecipeProto (Assembly-CSharp): only the members LogisticsHub calls.
using UnityEngine;

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public int GridIndex;
    public bool Handcraft;
    public bool Explicit;
    public string Description;
    public string IconPath;
    public string IconTag;
    public bool NonProductive;

    public int index;
    private Sprite _iconSprite;

    public Sprite iconSprite { get { return _iconSprite; } }

    public void Preload(int _index)
    {
        index = _index;
        if (string.IsNullOrEmpty(name)) name = Name;
        if (_iconSprite == null && !string.IsNullOrEmpty(IconPath)) _iconSprite = Resources.Load<Sprite>(IconPath);
        if (_iconSprite == null && Results != null && Results.Length > 0 && LDB.items != null)
        {
            ItemProto result = LDB.items.Select(Results[0]);
            if (result != null) _iconSprite = result.iconSprite;
        }
    }
}
