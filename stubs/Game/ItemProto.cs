// Stand-in for the game's ItemProto (Assembly-CSharp): only the members LogisticsHub calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemProto : Proto
{
    public EItemType Type;
    public int SubID;
    public int StackSize;
    public int Grade;
    public int[] Upgrades;
    public bool IsEntity;
    public bool CanBuild;
    public bool BuildInGas;
    public int ModelIndex;
    public int ModelCount;
    public int HpMax;
    public long HeatValue;
    public string IconPath;
    public string Description;
    public int GridIndex;
    public int BuildIndex;
    public int BuildMode;
    public int UnlockKey;
    public int PreTechOverride;
    public int[] DescFields;

    public int index;
    public PrefabDesc prefabDesc;
    private Sprite _iconSprite;

    public Sprite iconSprite { get { return _iconSprite; } }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Preload(int _index)
    {
        index = _index;
        if (string.IsNullOrEmpty(name)) name = Name;
        ModelProto model = ModelIndex > 0 && LDB.models != null ? LDB.models.Select(ModelIndex) : null;
        if (model != null) prefabDesc = model.prefabDesc;
        if (_iconSprite == null && !string.IsNullOrEmpty(IconPath)) _iconSprite = Resources.Load<Sprite>(IconPath);
    }
}
