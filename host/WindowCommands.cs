// The host's window commands: open the station window / control panel / build menu / brief info, close, inspect, wheel,
// click, hold and the opening guide; each prints the open window's tree.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LogisticsHub.Host;

public static partial class Program
{
    /// <summary>
    /// Each handler gets the command's positional words as an array and its KEY=VALUE options as a
    /// dictionary; for `open` handlers a[0] is the window kind, so the station number is a[1].
    /// </summary>
    static partial void RegisterWindows()
    {
        Opens["station"] = (a, o) =>
        {
            // Station numbers are 1-based in build order, resolved through St.
            var (f, sc) = St(a[1]);
            // SetLocal shuts the station window whenever the planet changes, so switching planets
            // has to come before InspectStation or it would close the window just opened.
            if (GameMain.localPlanet != f.planet) SetLocal(f.planet.id);
            // InspectStation takes the station's id in the transport pool, not its entity id.
            Windows.Game.InspectStation(sc.id);
            WinShow(Windows.Game.stationWindow);
        };
        Commands["close"] = (a, o) =>
        {
            // The window is closed through the game's own close path, and the inspected id is
            // printed afterwards to show what that path left in it.
            Windows.Game.stationWindow._Close();
            Console.WriteLine("station window closed by the game, inspected station " + Windows.Game.InspectStationId);
            WinShow(Windows.Game.stationWindow);
        };
        Opens["panel"] = (a, o) =>
        {
            UIControlPanelWindow w = Windows.Game.controlPanelWindow;
            if (o.ContainsKey("stretch"))   // station rows anchored to the list's full height, 60 px by sizeDelta
            {
                RectTransform p = w.objectEntryPrefabs[(int)EControlPanelEntryType.LocalStation].rectTransform;
                p.anchorMin = new Vector2(0f, 0f);
                p.anchorMax = new Vector2(0f, 1f);
                // With the anchors stretched vertically, the row's height is the parent's height
                // plus sizeDelta.y. For a 400 px list and a 60 px entry height, sizeDelta.y
                // becomes -340 and the row resolves to 400 - 340 = 60. The prefab is changed
                // before _Open, so the rows built on opening use it.
                p.sizeDelta = new Vector2(p.sizeDelta.x, UIControlPanelWindow.StationEntryHeight - w.contentTrans.rect.height);
            }
            w._Open();
            WinShow(w);
        };
        Commands["inspect"] = (a, o) =>
        {
            var (f, sc) = St(a[0]);
            UIControlPanelWindow w = Windows.Game.controlPanelWindow;
            // The panel is opened only when inactive, so its entries exist before they are
            // searched.
            if (!w.active) w._Open();
            // Entity ids repeat across planets, so an entry must match both the entity and the
            // planet. First throws when the station has no row in the panel.
            w.entries.First(e => e != null && e.target.objId == sc.entityId && e.target.astroId == f.planet.id).OnSelectButtonClick();
            WinShow(w.stationInspector);
        };
        Opens["buildmenu"] = (a, o) =>
        {
            UIBuildMenu m = Windows.Game.buildMenu;
            // The menu is closed first so that _Open runs again on the changed button arrays.
            m._Close();
            if (o.TryGetValue("missing", out string miss))   // a menu prefab without the buttons of that column
            {
                int c = int.Parse(miss);
                m.childButtons[c] = null; m.childBgs[c] = null; m.childIcons[c] = null; m.childTips[c] = null; m.childNumTexts[c] = null;
            }
            m._Open();
            // The build index is read as page * 100 + column. For example, 307 gives protos[3,7]
            // and page 3, and an empty cell prints id 0.
            int placed = LDB.items.Select(8100).BuildIndex;
            m.SetCurrentCategory(o.TryGetValue("page", out string p) ? int.Parse(p) : placed / 100);
            Console.WriteLine("item 8100 build index " + placed + ", protos[" + placed / 100 + "," + placed % 100 + "] = "
                + (UIBuildMenu.protos[placed / 100, placed % 100]?.ID ?? 0) + ", page " + m.CurrentCategory);
            WinShow(m);
        };
        Opens["brief"] = (a, o) =>
        {
            var (f, sc) = St(a[1]);
            UIEntityBriefInfo b = Windows.Game.entityBriefInfo;
            // The brief info is keyed by entity id and is filled before the window opens.
            b.SetBriefInfo(f, sc.entityId);
            b._Open();
            WinShow(b);
            Console.WriteLine("brief icons " + b.icons.Length + ", shown " + b.icons.Count(i => i.visible));
        };
        Commands["wheel"] = (a, o) => Wheel(int.Parse(a[0]));
        Commands["click"] = (a, o) =>
        {
            if (a[0] == "slot")
            {
                UIStationWindow w = Windows.Game.stationWindow;
                int k = int.Parse(a[1]);
                // `click slot K` presses the K-th storage row (0-based) with a left button, then
                // the hand's item and count show what the press picked up or put down.
                w.storageUIs[k].OnItemIconMouseDown(new PointerEventData(null) { button = PointerEventData.InputButton.Left });
                Console.WriteLine("hand " + GameMain.mainPlayer.inhandItemId + " x" + GameMain.mainPlayer.inhandItemCount);
                if (w.station != null) Console.WriteLine(SlotLine(w.station, k));
                WinShow(w);
                return;
            }
            // Buttons are looked up by object name among all children, inactive ones included, of
            // the window the last command opened. With duplicate names the first one found is
            // pressed.
            Button b = Windows.Open.GetComponentsInChildren<Button>(true).FirstOrDefault(x => x.name == a[0])
                ?? throw new ArgumentException("no button " + a[0]);
            if (b.interactable) b.onClick.Invoke(); else Console.WriteLine("button " + a[0] + " is not interactable");
            WinShow(Windows.Open);
        };
        Commands["hold"] = (a, o) =>
        {
            // `hold ITEM [COUNT]`, where the count defaults to 1.
            GameMain.mainPlayer.SetHandItems(int.Parse(a[0]), a.Length > 1 ? int.Parse(a[1]) : 1, 0);
            Console.WriteLine("hand " + GameMain.mainPlayer.inhandItemId + " x" + GameMain.mainPlayer.inhandItemCount);
        };
        Commands["guide"] = (a, o) =>
        {
            GameData d = Data();
            d.StartStandardModeGuide();
            Console.WriteLine("guide: planet " + (d.localPlanet != null ? "ready" : "missing") + ", started " + d.guideStarted);
        };
        // Without a game this prints false rather than creating one, unlike the `guide` command,
        // which goes through Data().
        Shows["guide"] = (a, o) => Console.WriteLine("guide started " + (GameMain.data?.guideStarted ?? false));
        Shows["window"] = (a, o) => WinPrint();
    }

    // A frame lets the window's update run, then its tree is printed.
    static void WinShow(ManualBehaviour w)
    {
        // Later `click`, `wheel` and `show window` commands act on whichever window is stored
        // here.
        Windows.Open = w;
        Frame();
        WinPrint();
    }

    // The tree, and for the inspector which slot each of its rows shows.
    static void WinPrint()
    {
        Windows.Print(Windows.Open);
        // Each active row prints its storage index, with ":item" added when that index exists and
        // holds an item, e.g. "0:1001,1,2:1120".
        if (Windows.Open is UIControlPanelStationInspector ins && ins.station != null)
            Console.WriteLine("inspector rows show slots " + string.Join(",", ins.StorageRows.Where(r => r.active)
                .Select(r => r.index + (r.index < ins.station.storage.Length && ins.station.storage[r.index].itemId > 0 ? ":" + ins.station.storage[r.index].itemId : ""))));
    }

    // The mouse over the open window's scroll area (else its middle), the wheel turned one notch per step (down for
    // STEPS > 0) and held for a frame, then let go for a few frames.
    static void Wheel(int steps)
    {
        Component w = Windows.Open;
        // The first active scroll zone is used, and the window's own rect is the fallback.
        RectTransform area = w.GetComponentsInChildren<UIScrollZone>().Select(z => z.transform as RectTransform)
            .FirstOrDefault(r => r != null && r.gameObject.activeInHierarchy) ?? (RectTransform)w.transform;
        var c = new Vector3[4];
        area.GetWorldCorners(c);
        // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the area's centre.
        Input.mousePosition = (c[0] + c[2]) * 0.5f;
        for (int i = 0; i < Math.Abs(steps); i++)
        {
            // Positive steps give axis -1. `wheel -3` turns three notches up over 3 * (1 + 6) = 21
            // frames.
            Input.axes["Mouse ScrollWheel"] = steps > 0 ? -1f : 1f;
            Frame();
            Input.axes["Mouse ScrollWheel"] = 0f;
            for (int k = 0; k < 6; k++) Frame();
        }
        Console.WriteLine("wheel " + steps + " over " + area.name);
        WinPrint();
    }
}
