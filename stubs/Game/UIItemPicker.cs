// Stand-in for the game's UIItemPicker (Assembly-CSharp): the item picker listing the unlocked items.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class UIItemPicker : ManualBehaviour
{
    public List<ItemProto> shownItems = new List<ItemProto>();

    protected override void _OnOpen()
    {
        RefreshIcons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshIcons()
    {
        shownItems.Clear();
        var items = LDB.items != null ? LDB.items.dataArray : null;
        var h = GameMain.history;
        if (items == null || h == null) return;
        foreach (var item in items)
            if (item != null && h.ItemUnlocked(item.ID)) shownItems.Add(item);
    }
}
