/*
 * Lets the control panel show every non-empty slot of a station whose storage array has at least
 * 20 entries, instead of only the five fixed entry widgets, and keeps the list layout in step with
 * the taller rows. The entry prefix fills slot widgets that ControlPanelSlots prepares, and hands
 * any other station back to the vanilla code. The two window patches read the window's private
 * results, positions and heights through ControlPanelRows and shift every later row position by
 * the extra height that ControlPanelSlots.RowExtra reports. The inspector patches pass qualifying
 * stations to StationPanelRows and advance it on every update. Each patch logs an exception and
 * lets the vanilla path run.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;

namespace LogisticsHub;

// 总控面板：本站的槽位多于原版 5 格时，按实际有物品的槽逐个显示。
[HarmonyPatch(typeof(UIControlPanelStationEntry), "UpdateItems")]
internal static class Patch_ControlPanelShowAutoSlots
{
    /// <summary>
    /// Returning false skips the vanilla UpdateItems. Each early return of true first calls
    /// ControlPanelSlots.Restore with the five base widgets and then lets the vanilla code draw the
    /// entry.
    /// </summary>
    private static bool Prefix(UIControlPanelStationEntry __instance)
    {
        try
        {
            var sc = __instance.station;
            // A missing station, missing storage, or fewer than 20 storage entries all go to the
            // vanilla path, and so does invalid target data below.
            if (sc == null || sc.storage == null || sc.storage.Length < 20)
            {
                ControlPanelSlots.Restore(__instance, BaseSlots(__instance));
                return true;
            }
            if (!__instance.isTargetDataValid)
            {
                ControlPanelSlots.Restore(__instance, BaseSlots(__instance));
                return true;
            }
            // Prepare returns the widgets to fill, and the length of that array caps how many
            // non-empty slots can appear.
            var slots = ControlPanelSlots.Prepare(__instance, BaseSlots(__instance), sc);
            var storage = sc.storage;
            int shown = 0;
            // Walks storage in index order and gives the next widget to each slot with itemId > 0,
            // so empty slots leave no gaps. For example, items in slots 0, 3 and 7 land in widgets
            // 0, 1 and 2 with index 0, 3 and 7. A null widget still uses up its position, because
            // shown is incremented before the null check.
            for (int i = 0; i < storage.Length && shown < slots.Length; i++)
            {
                if (storage[i].itemId <= 0) { continue; }
                var ui = slots[shown];
                shown++;
                if (ui == null) { continue; }
                if (ui.station != sc) { ui.station = sc; }
                // index points the widget at the real storage slot, not at its display position,
                // before _Update reads it.
                ui.index = i;
                ui.SetVisible(true);
                ui._Update();
            }
            // Hides every widget after the last one filled, so a station that has fewer items than
            // before does not keep old rows visible.
            for (; shown < slots.Length; shown++)
            {
                if (slots[shown] != null) { slots[shown].SetVisible(false); }
            }
            return false;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("总控面板: 显示本站自动矿异常（回退原版显示）: " + e.Message);
            return true;
        }
    }

    /// <summary>
    /// The five vanilla widgets in display order, passed to both Restore and Prepare as the base
    /// set.
    /// </summary>
    private static UIControlPanelStorageItem[] BaseSlots(UIControlPanelStationEntry e)
    {
        return new[] { e.storageItem0, e.storageItem1, e.storageItem2, e.storageItem3, e.storageItem4 };
    }
}

[HarmonyPatch(typeof(UIControlPanelWindow), "SetPlanetEntryExpand")]
internal static class Patch_ControlPanelRowHeightExpand
{
    /// <summary>
    /// Runs after SetPlanetEntryExpand and pushes rows down by the extra height of each station
    /// row. The shifts add up: extras of 10 at row 0 and 20 at row 2 move positions 1 and 2 by 10
    /// and positions 3 onward by 30.
    /// </summary>
    private static void Postfix(UIControlPanelWindow __instance)
    {
        try
        {
            var results = ControlPanelRows.Results(__instance);
            var positions = ControlPanelRows.Positions(__instance);
            if (results == null || positions == null) { return; }
            int count = results.Count;
            for (int i = 0; i + 1 < positions.Count && i < count; i++)
            {
                // Row i needs positions[i + 1], so the last row is never visited. A row whose next
                // position is not greater than its own is skipped.
                if (positions[i + 1] <= positions[i]) { continue; }
                int extra = ControlPanelSlots.RowExtra(__instance, results[i]);
                if (extra <= 0) { continue; }
                for (int k = i + 1; k < positions.Count; k++) { positions[k] += extra; }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("总控面板: 展开分组后补行高失败: " + e.Message);
        }
    }
}

// 每次判定可见行前，把本站行的多余高度校正为应有值，后续行整体平移。
[HarmonyPatch(typeof(UIControlPanelWindow), "DetermineEntryVisible")]
internal static class Patch_ControlPanelRowsHeal
{
    private static void Prefix(UIControlPanelWindow __instance)
    {
        try
        {
            var results = ControlPanelRows.Results(__instance);
            var positions = ControlPanelRows.Positions(__instance);
            var heights = ControlPanelRows.Heights(__instance);
            if (results == null || positions == null || heights == null) { return; }
            int count = results.Count;
            for (int i = 0; i + 1 < positions.Count && i < count; i++)
            {
                if (positions[i + 1] <= positions[i]) { continue; }
                int type = (int)results[i].entryType;
                // Entry types outside the heights array, and rows that IsOurs rejects, are left
                // unchanged.
                if (type < 0 || type >= heights.Length || !ControlPanelSlots.IsOurs(results[i])) { continue; }
                int want = ControlPanelSlots.RowExtra(__instance, results[i]);
                // have is the gap to the next row minus this type's prefab height, that is, the
                // extra space already applied. With positions 100 and 190 and a prefab height of
                // 60, have is 30; if RowExtra wants 50, every later position moves by 20. Once the
                // gaps match, calling this again changes nothing.
                int have = positions[i + 1] - positions[i] - heights[type];
                if (have == want) { continue; }
                int delta = want - have;
                for (int k = i + 1; k < positions.Count; k++) { positions[k] += delta; }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("总控面板: 行位置自愈失败: " + e.Message);
        }
    }
}

/// <summary>
/// Reflection access to three private UIControlPanelWindow fields, looked up once on first use.
/// </summary>
internal static class ControlPanelRows
{
    private static FieldInfo _fPos;
    private static FieldInfo _fRes;
    private static FieldInfo _fHts;
    private static bool _tried;

    private static void Init()
    {
        // _tried is set before the lookup, so a failed lookup is never repeated. A field that was
        // not found stays null, the accessors then return null, and callers treat null as nothing
        // to do.
        if (_tried) { return; }
        _tried = true;
        try
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            _fPos = typeof(UIControlPanelWindow).GetField("resultPositions", flags);
            _fRes = typeof(UIControlPanelWindow).GetField("results", flags);
            _fHts = typeof(UIControlPanelWindow).GetField("objectEntryPrefabHeights", flags);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("总控面板: 反射取列表字段失败: " + e.Message);
        }
    }

    internal static List<int> Positions(UIControlPanelWindow w)
    {
        Init();
        if (_fPos == null || w == null) { return null; }
        // The as cast yields null if the field holds some other type.
        return _fPos.GetValue(w) as List<int>;
    }

    internal static List<ControlPanelTarget> Results(UIControlPanelWindow w)
    {
        Init();
        if (_fRes == null || w == null) { return null; }
        return _fRes.GetValue(w) as List<ControlPanelTarget>;
    }

    internal static int[] Heights(UIControlPanelWindow w)
    {
        Init();
        if (_fHts == null || w == null) { return null; }
        return _fHts.GetValue(w) as int[];
    }
}

[HarmonyPatch(typeof(UIControlPanelStationInspector), "OnStationIdChange")]
internal static class Patch_ControlPanelInspectorShowAutoSlots
{
    private static readonly FieldInfo FStorageUIs =
        typeof(UIControlPanelStationInspector).GetField("storageUIs", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Returns the inspector's private storageUIs array, or null when the field was not found or
    /// ins is null.
    /// </summary>
    internal static UIControlPanelStationStorage[] Rows(UIControlPanelStationInspector ins)
    {
        if (FStorageUIs == null || ins == null) { return null; }
        return FStorageUIs.GetValue(ins) as UIControlPanelStationStorage[];
    }

    /// <summary>
    /// Runs after the vanilla OnStationIdChange. A qualifying station is bound through
    /// StationPanelRows.Bind when Plugin.PanelExpandRows is set, and through FillFirst otherwise.
    /// </summary>
    private static void Postfix(UIControlPanelStationInspector __instance)
    {
        try
        {
            if (FStorageUIs == null) { return; }
            var rows = FStorageUIs.GetValue(__instance) as UIControlPanelStationStorage[];
            if (rows == null || rows.Length == 0) { return; }
            var factory = __instance.factory;
            var trans = __instance.transport;
            if (factory == null || trans == null) { return; }
            int id = __instance.stationId;
            // The id must index stationPool, and the pooled component must carry the same id. Id 0
            // and ids past the pool end are rejected before indexing.
            if (id <= 0 || id >= trans.stationPool.Length) { return; }
            var sc = trans.stationPool[id];
            if (sc == null || sc.id != id || sc.storage == null || sc.storage.Length < 20) { return; }
            if (Plugin.PanelExpandRows)
            {
                StationPanelRows.Bind(__instance, factory, sc, rows);
                return;
            }
            StationPanelRows.FillFirst(__instance, factory, sc, rows);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("总控面板: 详情显示本站自动矿异常（回退原版显示）: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(UIControlPanelStationInspector), "_OnUpdate")]
internal static class Patch_ControlPanelInspectorStep
{
    /// <summary>
    /// Advances StationPanelRows.Step after every inspector _OnUpdate. An exception is logged and
    /// swallowed, so it can repeat in the log on each frame.
    /// </summary>
    private static void Postfix()
    {
        try
        {
            StationPanelRows.Step();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("总控面板: 物料列表滚动失败 — " + e.Message);
        }
    }
}
