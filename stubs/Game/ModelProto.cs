// Stand-in for the game's ModelProto (Assembly-CSharp): only the members LogisticsHub calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ModelProto : Proto
{
    public string OverrideName;
    public EObjectType ObjectType;
    public int RendererType;
    public int RotSymmetry;
    public int HpMax;
    public int HpUpgrade;
    public int HpRecover;
    public ERuinType RuinType;
    public int RuinId;
    public int RuinCount;
    public int RuinLifeTime;
    public string PrefabPath;

    public PrefabDesc prefabDesc;
    public Bounds meshBounds;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Preload()
    {
        // Sets only name, unlike the game, which also loads PrefabPath's prefab.
        if (string.IsNullOrEmpty(name)) name = Name;
    }
}
