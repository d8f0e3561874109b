// Stand-in for the game's VeinData, VeinGroup and EVeinType (Assembly-CSharp): the vein records a factory holds.
using UnityEngine;

public enum EVeinType
{
    None,
    Iron,
    Copper,
    Silicium,
    Titanium,
    Stone,
    Coal,
    Oil,
    Fireice,
    Diamond,
    Fractal,
    Crysrub,
    Grat,
    Bamboo,
    Mag,
    Max
}

public struct VeinData
{
    public int id;
    public EVeinType type;
    public int modelIndex;
    public int groupIndex;
    public int amount;
    public int productId;
    public Vector3 pos;
    public int minerCount;
}

public struct VeinGroup
{
    public EVeinType type;
    public Vector3 pos;
    public int count;
    public long amount;

    public bool isEmpty => count <= 0;
}
