// Stand-in for the game's UIEntityBriefInfo (Assembly-CSharp): the hover brief of an entity with its item icons.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIEntityBriefInfo : ManualBehaviour
{
    public const int IconCount = 20;

    public RectTransform windowTrans;
    public Text titleText;
    public RectTransform iconGroup;
    public UIIconCountInc[] icons;
    public PlanetFactory factory;
    public int entityId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnCreate()
    {
        windowTrans = transform as RectTransform;
        windowTrans.sizeDelta = new Vector2(420f, 240f);
        titleText = MakeText(windowTrans, "title", 10f, 6f, 400f, 24f);
        iconGroup = MakeNode(windowTrans, "icons", 10f, 36f, 400f, 200f);
        icons = new UIIconCountInc[IconCount];
        for (int i = 0; i < icons.Length; i++)
        {
            var rt = MakeNode(iconGroup, "icon-" + i, (i % 10) * 40f, (i / 10) * 40f, 36f, 36f);
            var ic = rt.gameObject.AddComponent<UIIconCountInc>();
            ic.iconImage = MakeImage(rt, "icon", 2f, 2f, 32f, 32f);
            ic.countText = MakeText(rt, "count", 0f, 24f, 36f, 12f);
            ic.visible = false;
            icons[i] = ic;
        }
    }

    public void SetBriefInfo(PlanetFactory factory, int entityId)
    {
        this.factory = factory;
        this.entityId = entityId;
    }

    // A station shows its slots' items; other entities show no icons.
    protected override void _OnUpdate()
    {
        StationComponent sc = null;
        int protoId = 0;
        if (factory != null && factory.entityPool != null && entityId > 0 && entityId < factory.entityPool.Length)
        {
            protoId = factory.entityPool[entityId].protoId;
            int sid = factory.entityPool[entityId].stationId;
            var pool = factory.transport != null ? factory.transport.stationPool : null;
            if (pool != null && sid > 0 && sid < pool.Length && pool[sid] != null && pool[sid].id == sid) sc = pool[sid];
        }
        titleText.text = ItemName(protoId);
        int shown = 0;
        if (sc != null && sc.storage != null)
        {
            for (int i = 0; i < sc.storage.Length && shown < icons.Length; i++)
            {
                if (sc.storage[i].itemId <= 0) continue;
                icons[shown].SetIcon(sc.storage[i].itemId, sc.storage[i].count);
                icons[shown].visible = true;
                shown++;
            }
        }
        for (int i = shown; i < icons.Length; i++) if (icons[i] != null) icons[i].visible = false;
    }
}
