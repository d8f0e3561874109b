// Stand-in for the game's TechProto (Assembly-CSharp): only the members LogisticsHub calls.
using System.Collections.Generic;
using UnityEngine;

public class TechProto : Proto
{
    public string Desc;
    public string Conclusion;
    public bool Published;
    public bool IsHiddenTech;
    public bool IsObsolete;
    public bool IsLabTech;
    public int Level;
    public int MaxLevel;
    public int LevelCoef1;
    public int LevelCoef2;
    public int[] PreItem;
    public int[] PreTechs;
    public int[] PreTechsImplicit;
    public bool PreTechsMax;
    public int[] Items;
    public int[] ItemPoints;
    public long HashNeeded;
    public int[] UnlockRecipes;
    public int[] UnlockFunctions;
    public double[] UnlockValues;
    public int[] AddItems;
    public int[] AddItemCounts;
    public int[] PropertyOverrideItems;
    public int[] PropertyItemCounts;
    public Vector2 Position;
    public string IconPath;
    public string IconTag;

    public int page;
    public TechProto[] preTechArray;
    public TechProto[] postTechArray;
    public RecipeProto[] unlockRecipeArray;
    public ItemProto[] itemArray;
    private Sprite _iconSprite;

    public Sprite iconSprite { get { return _iconSprite; } }

    public long GetHashNeeded(int level)
    {
        long n = level - Level;
        if (n <= 0) return HashNeeded;
        return HashNeeded + LevelCoef1 * n + LevelCoef2 * n * n;
    }

    public void Preload()
    {
        if (string.IsNullOrEmpty(name)) name = Name;
        preTechArray = Pick(LDB.techs, PreTechs);
        itemArray = Pick(LDB.items, Items);
        unlockRecipeArray = Pick(LDB.recipes, UnlockRecipes);
        if (_iconSprite == null && !string.IsNullOrEmpty(IconPath)) _iconSprite = Resources.Load<Sprite>(IconPath);
    }

    public void Preload2()
    {
        List<TechProto> post = new List<TechProto>();
        TechProto[] all = LDB.techs != null ? LDB.techs.dataArray : null;
        if (all != null)
            foreach (TechProto t in all)
                if (t != null && t.PreTechs != null && System.Array.IndexOf(t.PreTechs, ID) >= 0) post.Add(t);
        postTechArray = post.ToArray();
    }

    private static T[] Pick<T>(ProtoSet<T> set, int[] ids) where T : Proto
    {
        List<T> list = new List<T>();
        if (ids != null && set != null)
            foreach (int id in ids)
            {
                T p = set.Select(id);
                if (p != null) list.Add(p);
            }
        return list.ToArray();
    }
}
