/*
 * Watches the station window. The _OnClose prefix logs the station id and the first ten stack
 * trace lines whenever an active window closes. The UIGame update postfix reopens the window when
 * UIGame still inspects a station that StationPanel.IsOurs accepts while the window is inited but
 * inactive. The fuel slot prefix sets that slot to the rod in the player's hand before the vanilla
 * code handles the click.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LogisticsHub;

// ---------------------------------------------------------------------------
// 站体窗口被关诊断：关窗时记下调用栈前 10 行；
// 本 Mod 的站体窗口被原版关掉时自动重开（同一站最多 3 次）。
// ---------------------------------------------------------------------------
[HarmonyPatch(typeof(UIStationWindow), "_OnClose")]
internal static class Patch_StationCloseDiag
{
    private static void Prefix(UIStationWindow __instance)
    {
        try
        {
            if (__instance == null || !__instance.active) { return; }
            var sb = new StringBuilder(512);
            sb.Append("[诊断] 站体窗口被关闭: stationId=").Append(__instance.stationId)
              .Append(" factory=").Append(__instance.factory != null).Append('\n');
            // Environment.StackTrace is captured here, so its first lines are the frames of this
            // logging call itself.
            var lines = (System.Environment.StackTrace ?? "").Split('\n');
            for (int i = 0; i < lines.Length && i < 10; i++)
            {
                var s = lines[i].Trim();
                if (s.Length > 0) { sb.Append("    ").Append(s).Append('\n'); }
            }
            Plugin.Log.LogWarning(sb.ToString());
        }
        catch { }
    }
}

[HarmonyPatch(typeof(UIGame), "_OnUpdate")]
internal static class Patch_StationWindowWatchdog
{
    private static readonly FieldInfo InspectField =
        AccessTools.Field(typeof(UIGame), "inspectStationId");
    /// <summary>
    /// Starts at -1, so the first id that is read resets _tries.
    /// </summary>
    private static int _lastInspect = -1;
    private static int _tries;

    private static void Postfix(UIGame __instance)
    {
        try
        {
            if (__instance == null || InspectField == null) { return; }
            int id = (int)InspectField.GetValue(__instance);
            // The counter follows the inspected id. Switching to another station, or to none, and
            // back again resets it and allows three more reopens.
            if (id != _lastInspect) { _lastInspect = id; _tries = 0; }
            if (id <= 0) { return; }
            var wnd = __instance.stationWindow;
            // Acts only when the window exists, has been inited and is not active.
            if (wnd == null || wnd.active || !wnd.inited) { return; }
            var factory = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory : null;
            var trans = factory != null ? factory.transport : null;
            if (trans == null || trans.stationPool == null || id >= trans.stationPool.Length) { return; }
            var sc = trans.stationPool[id];
            if (sc == null || sc.id != id || !StationPanel.IsOurs(factory, sc)) { return; }
            if (_tries >= 3) { return; }
            _tries++;
            Plugin.Log.LogWarning("站体窗口被原版关掉了，重开第 " + _tries + " 次: stationId=" + id);
            // stationId is set before _Open, so the reopened window shows the inspected station.
            wnd.stationId = id;
            wnd._Open();
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[诊断] 站体窗口兜底重开失败: " + e.Message); }
    }
}

// 燃料格可换入任何核电棒，不再只认最初装的那种。
// 燃料格 = 槽 9。左键手持燃料棒点图标时，先把该格改设为手上的棒，再交给原版放入。
[HarmonyPatch(typeof(UIStationStorage), "OnItemIconMouseDown")]
internal static class Patch_FuelSlotAnyRod
{
    /// <summary>
    /// Every path returns true, so the vanilla code always handles the click. The slot is changed
    /// beforehand only on a left click with a rod in hand that differs from the item already in the
    /// slot.
    /// </summary>
    private static bool Prefix(UIStationStorage __instance, BaseEventData evt)
    {
        try
        {
            if (__instance == null || __instance.station == null || __instance.stationWindow == null) { return true; }
            int index = __instance.index;
            if (index != C.FuelSlot) { return true; }
            var pointer = evt as PointerEventData;
            if (pointer == null || pointer.button != PointerEventData.InputButton.Left) { return true; }
            var player = GameMain.mainPlayer;
            if (player == null || player.inhandItemId <= 0 || player.inhandItemCount <= 0) { return true; }
            if (!StationNuclear.IsRod(player.inhandItemId)) { return true; }
            var sc = __instance.station;
            if (sc.storage == null || index >= sc.storage.Length) { return true; }
            int oldId = sc.storage[index].itemId;
            if (oldId == player.inhandItemId) { return true; }
            var trans = __instance.stationWindow.transport;
            if (trans == null) { return true; }
            // Sets the slot to the rod in hand with C.FuelSlotMax, local logic Demand, and remote
            // logic Demand for interstellar stations or None otherwise.
            trans.SetStationStorage(sc.id, index, player.inhandItemId, C.FuelSlotMax, ELogisticStorage.Demand,
                sc.isStellar ? ELogisticStorage.Demand : ELogisticStorage.None, player);
            Plugin.Log.LogInfo("核电燃料格: 站 id=" + sc.id + " 手动换棒 "
                + (oldId > 0 ? StationNuclear.ShortName(oldId) : "空") + " → " + StationNuclear.ShortName(player.inhandItemId));
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("核电燃料格: 换棒补丁异常 — " + e.Message);
            return true;
        }
    }
}
