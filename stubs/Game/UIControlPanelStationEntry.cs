// Stand-in for the game's UIControlPanelStationEntry (Assembly-CSharp): a station row of the control panel with 5 item icons.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIControlPanelStationEntry : UIControlPanelObjectEntry
{
    public StationComponent station;
    public PlanetFactory factory;
    public Text nameText;
    public RectTransform itemGroup;
    public UIControlPanelStorageItem storageItem0;
    public UIControlPanelStorageItem storageItem1;
    public UIControlPanelStorageItem storageItem2;
    public UIControlPanelStorageItem storageItem3;
    public UIControlPanelStorageItem storageItem4;
    public GameObject droneGroupGo;
    public GameObject shipGroupGo;
    public GameObject warperGroupGo;
    public GameObject powerGroupGo;
    public Text powerText;

    // The hidden template row the window clones its station rows from.
    internal static UIControlPanelStationEntry MakePrefab(Transform parent, UIControlPanelWindow window, float height)
    {
        var rt = MakeNode(parent, "station-entry-prefab", 0f, 0f, 900f, height);
        var e = rt.gameObject.AddComponent<UIControlPanelStationEntry>();
        e.masterWindow = window;
        e.rectTransform = rt;
        e.nameText = MakeText(rt, "name", 8f, 4f, 180f, height - 8f);
        e.itemGroup = MakeNode(rt, "items", 200f, 0f, 170f, height);
        var items = new UIControlPanelStorageItem[5];
        for (int i = 0; i < items.Length; i++)
        {
            items[i] = UIControlPanelStorageItem.Make(e.itemGroup, "item-" + i, 13f + 32f * i);
            items[i].parentEntry = e;
            items[i].masterWindow = window;
        }
        e.storageItem0 = items[0]; e.storageItem1 = items[1]; e.storageItem2 = items[2];
        e.storageItem3 = items[3]; e.storageItem4 = items[4];
        e.droneGroupGo = MakeNode(rt, "drone-group", 400f, 4f, 70f, height - 8f).gameObject;
        e.shipGroupGo = MakeNode(rt, "ship-group", 480f, 4f, 70f, height - 8f).gameObject;
        e.warperGroupGo = MakeNode(rt, "warper-group", 560f, 4f, 70f, height - 8f).gameObject;
        e.powerGroupGo = MakeNode(rt, "power-group", 640f, 4f, 120f, height - 8f).gameObject;
        e.powerText = MakeText(e.powerGroupGo.transform, "power", 0f, 0f, 120f, height - 8f);
        rt.gameObject.SetActive(false);
        return e;
    }

    private UIControlPanelStorageItem[] Items()
    {
        return new[] { storageItem0, storageItem1, storageItem2, storageItem3, storageItem4 };
    }

    protected override void OnSetTarget()
    {
        station = null;
        factory = null;
        isTargetDataValid = false;
        var planet = GameMain.data != null && GameMain.data.galaxy != null ? GameMain.data.galaxy.PlanetById(target.astroId) : null;
        factory = planet != null ? planet.factory : null;
        if (factory != null && factory.entityPool != null && target.objId > 0 && target.objId < factory.entityPool.Length
            && factory.transport != null && factory.transport.stationPool != null)
        {
            int sid = factory.entityPool[target.objId].stationId;
            if (sid > 0 && sid < factory.transport.stationPool.Length)
            {
                var sc = factory.transport.stationPool[sid];
                if (sc != null && sc.id == sid) station = sc;
            }
        }
        isTargetDataValid = station != null;
        nameText.text = station != null ? ItemName(factory.entityPool[target.objId].protoId) + " #" + station.id : "";
        bool stellar = station != null && station.isStellar;
        shipGroupGo.SetActive(stellar);
        warperGroupGo.SetActive(stellar);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItems()
    {
        var items = Items();
        int n = station != null && station.storage != null ? station.storage.Length : 0;
        for (int i = 0; i < items.Length; i++)
        {
            var it = items[i];
            if (it == null) continue;
            it.station = station;
            it.index = i;
            it.SetVisible(i < n);
            if (i < n) it._Update();
        }
    }

    protected override void _OnUpdate()
    {
        if (!isTargetDataValid) return;
        UpdateItems();
        powerText.text = station.energyMax > 0L ? (100.0 * station.energy / station.energyMax).ToString("0") + "%" : "—";
    }
}
