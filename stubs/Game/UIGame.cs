// Stand-in for the game's UIGame (Assembly-CSharp): holds the in-game windows and opens the station window for the inspected station.
using System.Runtime.CompilerServices;
using UnityEngine;

public class UIGame : ManualBehaviour
{
    public UIStationWindow stationWindow;
    public UIControlPanelWindow controlPanelWindow;
    public UIBuildMenu buildMenu;
    public UIEntityBriefInfo entityBriefInfo;
    public UIReplicatorWindow replicator;
    public UIItemPicker itemPicker;
    public UITechNode techNode;
    public UIPlayerDeliveryPanel deliveryPanel;

    private int inspectStationId;

    public int InspectStationId { get { return inspectStationId; } }

    private ManualBehaviour[] Windows()
    {
        return new ManualBehaviour[] { stationWindow, controlPanelWindow, buildMenu, entityBriefInfo, replicator, itemPicker, deliveryPanel };
    }

    private T MakeWindow<T>(string name) where T : ManualBehaviour
    {
        var rt = MakeNode(transform, name, 0f, 0f, 100f, 100f);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.gameObject.SetActive(false);
        var w = rt.gameObject.AddComponent<T>();
        w._Create();
        return w;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnCreate()
    {
        stationWindow = MakeWindow<UIStationWindow>("Station Window");
        controlPanelWindow = MakeWindow<UIControlPanelWindow>("Control Panel Window");
        buildMenu = MakeWindow<UIBuildMenu>("Build Menu");
        entityBriefInfo = MakeWindow<UIEntityBriefInfo>("Entity Brief Info");
        replicator = MakeWindow<UIReplicatorWindow>("Replicator Window");
        itemPicker = MakeWindow<UIItemPicker>("Item Picker");
        deliveryPanel = MakeWindow<UIPlayerDeliveryPanel>("Delivery Panel");
        var node = MakeNode(transform, "Tech Node", 0f, 0f, 160f, 40f);
        techNode = node.gameObject.AddComponent<UITechNode>();
        techNode.titleText = MakeText(node, "title", 4f, 4f, 152f, 32f);
    }

    protected override void _OnInit()
    {
        foreach (var w in Windows()) if (w != null) w._Init(data);
    }

    protected override void _OnFree()
    {
        foreach (var w in Windows()) if (w != null) w._Free();
        inspectStationId = 0;
    }

    protected override void _OnClose()
    {
        foreach (var w in Windows()) if (w != null) w._Close();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnUpdate()
    {
        foreach (var w in Windows()) if (w != null && w.active) w._Update();
    }

    // The player inspects a station (clicks it): remember it and open its window.
    public void InspectStation(int stationId)
    {
        inspectStationId = stationId;
        OpenStationWindow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenStationWindow()
    {
        if (stationWindow == null || inspectStationId <= 0) return;
        stationWindow.stationId = inspectStationId;
        stationWindow._Open();
    }

    public void ShutStationWindow()
    {
        inspectStationId = 0;
        if (stationWindow != null) stationWindow._Close();
    }
}
