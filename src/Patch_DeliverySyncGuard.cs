/*
 * Harmony prefix on UIPlayerDeliveryPanel.SyncDeliveryStorage that checks the panel's private
 * state before the original runs. Returning true lets the original run; returning false skips it
 * for that call. Private fields and the rebuild method are reached through reflection handles
 * resolved once. Each handle is used with ?., so a missing member reads as null, and where that
 * null is a checked field the original simply runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>
    /// 配送面板同步保护。
    ///
    /// SyncDeliveryStorage 按 _index_box2player 索引配送包裹的 grids；
    /// 「先研究扩容、后解锁配送」时索引表可能与格数不一致，导致越界。
    ///
    /// 策略（Harmony Prefix）：
    ///   索引表缺项或越界 → RecalcIndexMaps 重建，仍有坏格 → 跳过本帧同步；
    ///   存储格数少于包裹格数 → 调 OnDeliveryBoxChange 重建，仍不够 → 跳过本帧同步。
    /// </summary>
    [HarmonyPatch(typeof(UIPlayerDeliveryPanel), "SyncDeliveryStorage")]
    internal static class Patch_DeliverySyncGuard
    {
        /// <summary>
        /// Includes non-public members, because the fields and method read here are reached by name
        /// and are not used through the public API.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly FieldInfo FPackage = typeof(UIPlayerDeliveryPanel).GetField("deliveryPackage", Flags);
        private static readonly FieldInfo FStorage = typeof(UIPlayerDeliveryPanel).GetField("deliveryStorage", Flags);
        private static readonly FieldInfo FMap = typeof(UIPlayerDeliveryPanel).GetField("_index_box2player", Flags);
        private static readonly MethodInfo MRebuild = typeof(UIPlayerDeliveryPanel).GetMethod("OnDeliveryBoxChange", Flags);

        /// <summary>
        /// Frame of the last warning; WarnOnce logs at most one warning per frame.
        /// </summary>
        private static int _lastWarnFrame = -1;
        /// <summary>
        /// Set while OnDeliveryBoxChange runs, so a nested SyncDeliveryStorage call skips the
        /// checks.
        /// </summary>
        private static bool _inside;          // MRebuild 调用期间为 true

        private static bool Prefix(UIPlayerDeliveryPanel __instance)
        {
            // MRebuild（OnDeliveryBoxChange）可能回调 SyncDeliveryStorage，递归期直接放行
            if (_inside) return true;
            try
            {
                DeliveryPackage pkg = FPackage?.GetValue(__instance) as DeliveryPackage;
                if (pkg == null) return true;
                int active = pkg.activeCount;
                if (active <= 0) return true;

                DeliveryPackage.GRID[] grids = pkg.grids;
                int[] map = FMap?.GetValue(__instance) as int[];
                if (grids == null || map == null) return true;

                // The map is bad if it has fewer entries than active, or if any of its first
                // active entries points outside grids.
                bool bad = map.Length < active;
                for (int i = 0; !bad && i < active; i++)
                {
                    int gi = map[i];
                    if (gi < 0 || gi >= grids.Length) bad = true;
                }
                if (bad)
                {
                    // After RecalcIndexMaps the map is read again from the panel field and
                    // checked; any remaining bad entry skips this sync.
                    pkg.RecalcIndexMaps();
                    WarnOnce("配送包裹索引表是空的（常见于「先研究扩容、后解锁配送」），已重算");
                    // 重建后再查一轮，仍有坏格则跳过本帧同步
                    map = FMap?.GetValue(__instance) as int[];
                    if (map == null || map.Length < active) return false;
                    for (int i = 0; i < active; i++)
                    {
                        int gi = map[i];
                        if (gi < 0 || gi >= grids.Length) return false;
                    }
                }

                // 存储格数少于包裹格数 → 尝试重建，仍不够则本帧跳过
                StorageComponent stor = FStorage?.GetValue(__instance) as StorageComponent;
                if (stor != null && stor.grids != null && stor.grids.Length < active)
                {
                    // The finally block clears the flag even if the rebuild throws, so later calls
                    // are checked again.
                    _inside = true;
                    try
                    {
                        // A rebuild error is only logged; the recheck below decides whether the
                        // sync runs.
                        try { MRebuild?.Invoke(__instance, null); }
                        catch (Exception ex) { WarnOnce("配送面板重建失败：" + ex.Message); }
                    }
                    finally { _inside = false; }

                    stor = FStorage?.GetValue(__instance) as StorageComponent;
                    if (stor == null || stor.grids == null || stor.grids.Length < active)
                    {
                        WarnOnce("配送面板存储格数（" + (stor == null ? 0 : (stor.grids?.Length ?? 0)) + "）少于包裹格数（" + active + "），本帧跳过同步");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception skips the sync for this call instead of letting the
                // original run on bad data.
                WarnOnce("配送面板保护失败，本帧跳过：" + ex.Message);
                return false;
            }
            return true;
        }

        private static void WarnOnce(string msg)
        {
            // Later warnings in the same frame are dropped, so only the first message of a frame
            // is logged.
            if (Time.frameCount == _lastWarnFrame) return;
            _lastWarnFrame = Time.frameCount;
            Plugin.Log.LogWarning("[配送面板] " + msg);
        }
    }
}
