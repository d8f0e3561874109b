/*
 * After the station window switches to another station, reflows its layout through
 * StationPanel.Reflow, but only while the window is active. Errors are logged rather than thrown.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>
    /// 切换站点后重新排布站体窗口。
    /// </summary>
    [HarmonyPatch(typeof(UIStationWindow), nameof(UIStationWindow.OnStationIdChange))]
    internal static class Patch_StationPanelHint
    {
        private static void Postfix(UIStationWindow __instance)
        {
            try
            {
                if (__instance == null || !__instance.active) return;
                StationPanel.Reflow(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"站体窗口排布失败: {e.Message}");
            }
        }
    }
}
