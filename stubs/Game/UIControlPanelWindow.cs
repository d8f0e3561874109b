// Stand-in for the game's UIControlPanelWindow (Assembly-CSharp): the control panel listing the local planet's stations, with the station inspector.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UIControlPanelWindow : ManualBehaviour
{
    public const int StationEntryHeight = 60;

    public RectTransform windowTrans;
    public RectTransform contentTrans;
    public UIControlPanelObjectEntry[] objectEntryPrefabs;
    public UIControlPanelStationInspector stationInspector;
    public List<UIControlPanelObjectEntry> entries = new List<UIControlPanelObjectEntry>();
    public ControlPanelTarget selection;

    private int[] objectEntryPrefabHeights;
    private List<ControlPanelTarget> results = new List<ControlPanelTarget>();
    private List<int> resultPositions = new List<int>();
    private readonly HashSet<int> collapsedPlanets = new HashSet<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnCreate()
    {
        windowTrans = transform as RectTransform;
        windowTrans.sizeDelta = new Vector2(1400f, 800f);
        contentTrans = MakeNode(windowTrans, "content", 20f, 60f, 920f, 720f);
        int types = (int)EControlPanelEntryType.Max;
        objectEntryPrefabs = new UIControlPanelObjectEntry[types];
        objectEntryPrefabHeights = new int[types];
        var stationPrefab = UIControlPanelStationEntry.MakePrefab(windowTrans, this, StationEntryHeight);
        objectEntryPrefabs[(int)EControlPanelEntryType.LocalStation] = stationPrefab;
        objectEntryPrefabs[(int)EControlPanelEntryType.InterstellarStation] = stationPrefab;
        objectEntryPrefabHeights[(int)EControlPanelEntryType.LocalStation] = StationEntryHeight;
        objectEntryPrefabHeights[(int)EControlPanelEntryType.InterstellarStation] = StationEntryHeight;
        var irt = MakeNode(windowTrans, "station-inspector", 960f, 60f, 420f, 720f);
        irt.gameObject.SetActive(false);
        stationInspector = irt.gameObject.AddComponent<UIControlPanelStationInspector>();
        stationInspector.masterWindow = this;
        stationInspector._Create();
    }

    protected override void _OnInit()
    {
        stationInspector._Init(data);
    }

    protected override void _OnFree()
    {
        stationInspector._Free();
    }

    protected override void _OnOpen()
    {
        DetermineFilterResults();
    }

    protected override void _OnClose()
    {
        stationInspector._Close();
        foreach (var e in entries) if (e != null) e._Close();
    }

    protected override void _OnUpdate()
    {
        if (CountLocalStations() != results.Count) DetermineFilterResults();
        else DetermineEntryVisible();
        foreach (var e in entries) if (e != null && e.active) e._Update();
        if (stationInspector.active) stationInspector._Update();
    }

    private static PlanetFactory LocalFactory()
    {
        return GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
    }

    private static int CountLocalStations()
    {
        var f = LocalFactory();
        if (f == null || f.transport == null || f.transport.stationPool == null) return 0;
        int n = 0;
        var pool = f.transport.stationPool;
        for (int i = 1; i < pool.Length; i++) if (pool[i] != null && pool[i].id == i) n++;
        return n;
    }

    // Lists the stations of the local planet.
    public void DetermineFilterResults()
    {
        results.Clear();
        var planet = GameMain.localPlanet;
        var f = LocalFactory();
        if (f != null && f.transport != null && f.transport.stationPool != null)
        {
            var pool = f.transport.stationPool;
            for (int i = 1; i < pool.Length; i++)
            {
                var sc = pool[i];
                if (sc == null || sc.id != i) continue;
                results.Add(new ControlPanelTarget(sc.entityId, planet.id,
                    sc.isStellar ? EControlPanelEntryType.InterstellarStation : EControlPanelEntryType.LocalStation));
            }
        }
        SetPlanetEntryExpand(planet != null ? planet.id : 0, planet == null || !collapsedPlanets.Contains(planet.id));
        DetermineEntryVisible();
    }

    // Expands or collapses a planet's rows and lays the result positions out again (a collapsed row has no height);
    // the entries move on the next DetermineEntryVisible (every _OnUpdate).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlanetEntryExpand(int astroId, bool expand)
    {
        if (expand) collapsedPlanets.Remove(astroId); else collapsedPlanets.Add(astroId);
        resultPositions.Clear();
        int pos = 0;
        for (int i = 0; i < results.Count; i++)
        {
            resultPositions.Add(pos);
            int type = (int)results[i].entryType;
            if (!collapsedPlanets.Contains(results[i].astroId) && type >= 0 && type < objectEntryPrefabHeights.Length)
                pos += objectEntryPrefabHeights[type];
        }
        resultPositions.Add(pos);
    }

    // Places one entry per result row that has height, at its position; the other entries are closed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetermineEntryVisible()
    {
        for (int i = 0; i < results.Count; i++)
        {
            var t = results[i];
            int type = (int)t.entryType;
            bool visible = i + 1 < resultPositions.Count && resultPositions[i + 1] > resultPositions[i];
            while (entries.Count <= i) entries.Add(null);
            var e = entries[i];
            if (!visible || type < 0 || type >= objectEntryPrefabs.Length || objectEntryPrefabs[type] == null)
            {
                if (e != null) e._Close();
                continue;
            }
            if (e == null || e.target.entryType != t.entryType && objectEntryPrefabs[(int)e.target.entryType] != objectEntryPrefabs[type])
            {
                if (e != null) Object.Destroy(e.gameObject);
                e = Object.Instantiate(objectEntryPrefabs[type], contentTrans);
                e.name = "entry-" + i;
                e.masterWindow = this;
                e.rectTransform = e.transform as RectTransform;
                e._Create();
                e.SetTarget(t);
                entries[i] = e;
            }
            else if (!e.target.SameAs(t)) e.SetTarget(t);
            e.index = i;
            e.rectTransform.anchoredPosition = new Vector2(0f, -resultPositions[i]);
            e._Open();
        }
        for (int i = results.Count; i < entries.Count; i++) if (entries[i] != null) entries[i]._Close();
    }

    // Shows the selected station in the inspector.
    public void Select(ControlPanelTarget t)
    {
        selection = t;
        var planet = GameMain.data != null && GameMain.data.galaxy != null ? GameMain.data.galaxy.PlanetById(t.astroId) : null;
        var f = planet != null ? planet.factory : null;
        if (f == null || f.entityPool == null || t.objId <= 0 || t.objId >= f.entityPool.Length) { stationInspector._Close(); return; }
        int sid = f.entityPool[t.objId].stationId;
        if (sid <= 0) { stationInspector._Close(); return; }
        stationInspector.factory = f;
        stationInspector.transport = f.transport;
        stationInspector.stationId = sid;
        stationInspector._Open();
    }
}
