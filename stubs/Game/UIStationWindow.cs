// Stand-in for the game's UIStationWindow (Assembly-CSharp): the logistics station window with its slot rows, title and power row.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIStationWindow : ManualBehaviour
{
    public RectTransform windowTrans;
    public Text titleText;
    public Text namePlaceHolder;
    public RectTransform storageGroup;
    public UIStationStorage storageUIPrefab;
    public UIStationStorage[] storageUIs;
    public RectTransform powerGroupRect;
    public Text powerText;
    public Text stateText;

    public PlanetFactory factory;
    public PlanetTransport transport;

    private int tabIndex;
    private int _stationId;

    public int stationId
    {
        get { return _stationId; }
        set
        {
            if (_stationId == value) return;
            _stationId = value;
            if (active) OnStationIdChange();
        }
    }

    public StationComponent station
    {
        get
        {
            var sc = transport != null ? transport.GetStationComponent(_stationId) : null;
            return sc != null && sc.id == _stationId ? sc : null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnCreate()
    {
        windowTrans = transform as RectTransform;
        windowTrans.sizeDelta = new Vector2(600f, 772f);
        titleText = MakeText(windowTrans, "title", 20f, 10f, 400f, 30f, "物流运输站");
        titleText.fontSize = 18;
        namePlaceHolder = MakeText(windowTrans, "name-placeholder", 20f, 44f, 300f, 24f, "");
        powerGroupRect = MakeNode(windowTrans, "power-group", 330f, 44f, 250f, 36f);
        powerText = MakeText(powerGroupRect, "power-text", 0f, 0f, 125f, 36f);
        stateText = MakeText(powerGroupRect, "state-text", 125f, 0f, 125f, 36f);
        storageGroup = MakeNode(windowTrans, "storage-group", 0f, 0f, 600f, 772f);

        storageUIPrefab = UIStationStorage.MakePrefab(storageGroup);
        storageUIs = new UIStationStorage[6];
        for (int i = 0; i < storageUIs.Length; i++)
        {
            var row = Object.Instantiate(storageUIPrefab, storageGroup);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(40f, -90f - 76f * i);
            row.name = "storage-ui-" + i;
            row.stationWindow = this;
            row._Create();
            storageUIs[i] = row;
        }
        tabIndex = 0;
    }

    protected override void _OnInit()
    {
        foreach (var row in storageUIs) if (row != null) row._Init(this);
    }

    protected override void _OnFree()
    {
        foreach (var row in storageUIs) if (row != null) row._Free();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnOpen()
    {
        factory = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory : null;
        if (factory == null && GameMain.localPlanet != null) factory = GameMain.localPlanet.factory;
        transport = factory != null ? factory.transport : null;
        OnStationIdChange();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnClose()
    {
        foreach (var row in storageUIs) if (row != null) { row._Close(); row.station = null; }
        _stationId = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStationIdChange()
    {
        var sc = station;
        int n = sc != null && sc.storage != null ? sc.storage.Length : 0;
        for (int i = 0; i < storageUIs.Length; i++)
        {
            var row = storageUIs[i];
            if (row == null) continue;
            row.stationWindow = this;
            row.station = sc;
            row.index = i;
            if (i < n) row._Open(); else row._Close();
        }
        if (sc == null)
        {
            titleText.text = "";
            namePlaceHolder.text = "";
            return;
        }
        int protoId = 0;
        if (factory != null && factory.entityPool != null && sc.entityId > 0 && sc.entityId < factory.entityPool.Length)
            protoId = factory.entityPool[sc.entityId].protoId;
        titleText.text = protoId > 0 ? ItemName(protoId) : (sc.isStellar ? "星际物流运输站" : "行星物流运输站");
        namePlaceHolder.text = (sc.isStellar ? "星际站点 #" : "站点 #") + sc.id;
        RefreshTrans(sc);
    }

    // Window height follows the station kind and its slot count.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshTrans(StationComponent station)
    {
        if (station == null || windowTrans == null) return;
        int count = station.storage != null ? station.storage.Length : 0;
        float h;
        if (station.isCollector) h = 100f + 76f * count + 36f;
        else if (station.isVeinCollector) h = 248f + 76f * count + 36f;
        else if (station.isStellar) h = (tabIndex == 1 ? 454f : 340f) + 76f * count + 36f;
        else h = 280f + 76f * count + 36f;
        windowTrans.sizeDelta = new Vector2(windowTrans.sizeDelta.x, h);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnUpdate()
    {
        var sc = station;
        if (sc == null) return;
        foreach (var row in storageUIs) if (row != null && row.active) row._Update();
        if (powerText != null) powerText.text = Energy(sc.energy) + " / " + Energy(sc.energyMax);
        if (stateText != null) stateText.text = sc.energy > 0L ? "正常运转" : "电力不足";
    }

    private static string Energy(long j) { return (j / 1e6).ToString("0.#") + " MJ"; }
}
