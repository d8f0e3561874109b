// Stand-in for the game's UIControlPanelStationInspector (Assembly-CSharp): the control panel's station detail with 6 slot rows.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIControlPanelStationInspector : ManualBehaviour
{
    public UIControlPanelWindow masterWindow;
    public RectTransform windowTrans;
    public Text titleText;
    public RectTransform storageGroup;
    public UIControlPanelStationStorage storageUIPrefab;
    public PlanetFactory factory;
    public PlanetTransport transport;

    private UIControlPanelStationStorage[] storageUIs;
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

    public UIControlPanelStationStorage[] StorageRows { get { return storageUIs; } }

    protected override void _OnCreate()
    {
        windowTrans = transform as RectTransform;
        titleText = MakeText(windowTrans, "title", 10f, 8f, 400f, 28f);
        storageGroup = MakeNode(windowTrans, "storage-group", 0f, 40f, 420f, 680f);
        storageUIPrefab = UIControlPanelStationStorage.MakePrefab(storageGroup);
        storageUIs = new UIControlPanelStationStorage[6];
        for (int i = 0; i < storageUIs.Length; i++)
        {
            var row = Object.Instantiate(storageUIPrefab, storageGroup);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(10f, -10f - 64f * i);
            row.name = "storage-" + i;
            row.masterInspector = this;
            row._Create();
            storageUIs[i] = row;
        }
    }

    protected override void _OnInit()
    {
        foreach (var row in storageUIs) if (row != null) row._Init(this);
    }

    protected override void _OnFree()
    {
        foreach (var row in storageUIs) if (row != null) row._Free();
    }

    protected override void _OnOpen()
    {
        OnStationIdChange();
    }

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
            row.masterInspector = this;
            row.station = sc;
            row.index = i;
            if (i < n) row._Open(); else row._Close();
        }
        titleText.text = sc != null ? (sc.isStellar ? "星际站点 #" : "站点 #") + sc.id : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnUpdate()
    {
        if (station == null) return;
        foreach (var row in storageUIs) if (row != null && row.active) row._Update();
    }
}
