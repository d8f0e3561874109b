/*
 * Pads the station window's private storage row array to ten entries after _OnCreate. Each extra
 * row is an instance of storageUIPrefab under the prefab's parent. Each clone is positioned, bound
 * to the window and created with _Create before the array is swapped in through
 * StationPanel.SlotsField.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>
    /// 站体窗口卡槽补造到 10 个：克隆原版 UIStationStorage 预制体，交互仍走原版。
    /// </summary>
    [HarmonyPatch(typeof(UIStationWindow), "_OnCreate")]
    internal static class Patch_StationSlots
    {
        private static void Postfix(UIStationWindow __instance)
        {
            try
            {
                if (StationPanel.SlotsField == null || __instance.storageUIPrefab == null) return;
                var arr = StationPanel.SlotsField.GetValue(__instance) as UIStationStorage[];
                // An array of ten or more is left as is, so running again never adds more rows.
                if (arr == null || arr.Length >= 10) return;

                var parent = __instance.storageUIPrefab.transform.parent;
                if (parent == null) return;

                var slots = new UIStationStorage[10];
                Array.Copy(arr, slots, arr.Length);
                bool failed = false;

                for (int i = arr.Length; i < slots.Length; i++)
                {
                    var go = UnityEngine.Object.Instantiate(__instance.storageUIPrefab, parent);
                    if (go == null) { failed = true; break; }
                    if (go.transform is RectTransform rt)
                        rt.anchoredPosition = new Vector2(40f, -90f - 76f * i);
                    go.name = "storage-ui-" + i;
                    go.stationWindow = __instance;
                    go._Create();
                    slots[i] = go;
                }

                if (failed)
                {
                    Plugin.Log.LogWarning($"站体窗口卡槽: 克隆失败，保持原版 {arr.Length} 格");
                    return;
                }

                // Replaced only after every clone was created; otherwise the window keeps its
                // original array.
                StationPanel.SlotsField.SetValue(__instance, slots);

                Plugin.Log.LogInfo($"站体窗口卡槽: {arr.Length} → {slots.Length} 个（补造 {slots.Length - arr.Length} 个克隆件，交互仍走原版 UIStationStorage）");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"补造卡槽失败（保持原版 6 格）: {e}");
            }
        }
    }
}
