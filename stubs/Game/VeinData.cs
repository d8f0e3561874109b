// Stand-in for the game's VeinData, VeinGroup and EVeinType (Assembly-CSharp): the vein records a factory holds
// (EVeinType: the kinds the host's vein data names).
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
    Fireice
}

public struct VeinData
{
    public int id;
    public EVeinType type;
    public int groupIndex;
    public int amount;
    public int productId;
    public Vector3 pos;
}

public struct VeinGroup
{
    public EVeinType type;
    public Vector3 pos;
    public int count;
    public long amount;

    public bool isEmpty => count <= 0;
}
