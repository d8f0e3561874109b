// The host's logistics and other-mod commands: `drag STATION SLOT MAX` (a slot's max slider dragged and let go),
// `open delivery [break]`, `select ID [drop]` (LDB.items.Select with or without the id in the set's index),
// `loadmod NAME` (a mod's assemblies loaded after start) and `show pairs` (local / interstellar pairs, warpers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace LogisticsHub.Host;

public static partial class Program
{
    static partial void RegisterMods()
    {
        Commands["drag"] = (a, o) => Drag(St(a[0]), int.Parse(a[1]), int.Parse(a[2]));
        Commands["select"] = (a, o) => Select(int.Parse(a[0]), a.Contains("drop"));
        Commands["loadmod"] = (a, o) =>
        {
            foreach (string f in ModFiles(a[0]))
                Console.WriteLine("loaded " + Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, f)).GetName().Name);
            Frame();
        };
        Opens["delivery"] = (a, o) => OpenDelivery(a.Contains("break"));
        Shows["pairs"] = (a, o) => ShowPairs();
    }

    // The player drags the slot's max slider to MAX in the open station window (or else the control panel's inspector)
    // and lets go; the row showing the slot must be on screen (`open station N`, `inspect N`, `wheel N`).
    static void Drag((PlanetFactory f, StationComponent sc) s, int slot, int max)
    {
        UIStationWindow w = Windows.Game.stationWindow;
        UIControlPanelStationInspector ins = Windows.Game.controlPanelWindow.stationInspector;
        UIStationStorage row = w.active && w.stationId == s.sc.id ? w.storageUIs.FirstOrDefault(r => r != null && r.active && r.index == slot) : null;
        UIControlPanelStationStorage prow = ins.active && ins.stationId == s.sc.id ? ins.StorageRows.FirstOrDefault(r => r != null && r.active && r.index == slot) : null;
        Slider slider = row?.maxSlider ?? prow?.maxSlider ?? throw new InvalidOperationException("no open row shows slot " + slot);
        slider.SetValueWithoutNotify(max / 100f);
        if (row != null) row.OnMaxSliderValueChange(slider.value); else prow.OnMaxSliderValueChange(slider.value);
        Console.WriteLine("dragged " + (row != null ? "station window row " + Array.IndexOf(w.storageUIs, row) : "inspector row " + Array.IndexOf(ins.StorageRows, prow))
            + " (slot index " + slot + ") to " + slider.value * 100f);
        Input.mouseButtonsUp.Add(0);
        try { Frame(); } finally { Input.mouseButtonsUp.Remove(0); }
        Console.WriteLine("released:" + SlotLine(s.sc, slot));
    }

    static void Select(int id, bool drop)
    {
        if (drop)
        {
            var index = (Dictionary<int, int>)typeof(ProtoSet<ItemProto>).GetField("dataIndices", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(LDB.items);
            Console.WriteLine("LDB.items index entry for " + id + (index.Remove(id) ? " dropped" : " was not there"));
        }
        ItemProto p = LDB.items.Select(id);
        Console.WriteLine("LDB.items.Select(" + id + ") = " + (p == null ? "null" : p.ID + " " + p.Name));
    }

    // Opens the delivery panel on a package of 12 grids the host fills; `break` empties the package's index map first.
    static void OpenDelivery(bool broken)
    {
        UIPlayerDeliveryPanel panel = Windows.Game.deliveryPanel;
        var pkg = new DeliveryPackage { grids = new DeliveryPackage.GRID[12], activeCount = 12 };
        for (int i = 0; i < pkg.grids.Length; i++) pkg.grids[i] = new DeliveryPackage.GRID { itemId = 1001 + i % 3, count = 10 * (i + 1), stackSizeModified = 100 };
        pkg.RecalcIndexMaps();
        if (broken) { pkg.activeIndexMap = new int[0]; Console.WriteLine("delivery package index map emptied"); }
        panel.deliveryPackage = pkg;
        if (panel.active) panel.OnDeliveryBoxChange(); else panel._Open();
        Console.WriteLine("delivery panel opened: " + DeliveryLine(panel));
        Frame();
        Console.WriteLine("after a frame: " + DeliveryLine(panel));
    }

    static string DeliveryLine(UIPlayerDeliveryPanel panel)
    {
        var st = panel.deliveryStorage;
        if (st == null) return "no storage";
        return "package " + panel.deliveryPackage.activeCount + " grids, map " + panel.deliveryPackage.activeIndexMap.Length
            + ", storage " + st.grids.Length + " boxes: " + string.Join(" ", st.grids.Select(b => b.itemId + "x" + b.count));
    }

    static void ShowPairs()
    {
        foreach (PlanetFactory f in Factories)
        {
            PlanetTransport t = f.transport;
            foreach (StationPair p in t.localPairs)
                Console.WriteLine("planet " + f.planet.id + " local pair: item " + p.itemId + " station id " + p.supplyId + " slot " + p.supplyIndex
                    + " -> station id " + p.demandId + " slot " + p.demandIndex);
        }
        foreach (var rp in GameMain.data.galacticTransport.remotePairs)
            Console.WriteLine("remote pair: item " + rp.itemId + " planet " + rp.supplyPlanetId + " station id " + rp.supplyId + " slot " + rp.supplyIndex
                + " -> planet " + rp.demandPlanetId + " station id " + rp.demandId + " slot " + rp.demandIndex);
        for (int n = 1; n <= Stations.Count; n++)
        {
            var (f, sc) = St(n.ToString());
            Console.WriteLine("station " + n + ": stellar " + sc.isStellar + " local pairs " + sc.localPairCount + " remote pairs " + sc.remotePairTotalCount
                + " warpers " + sc.warperCount + "/" + sc.warperMaxCount + " energy max " + sc.energyMax);
        }
    }
}
