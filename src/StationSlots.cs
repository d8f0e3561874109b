/*
 * Sizes station storage and defers traffic rebuilds. Ensure runs first for a station each frame:
 * it grows storage to the default slot count and then runs any queued galactic rebuild and
 * per-planet local refreshes. Code that changes slot contents calls RequestRebuild or
 * RequestLocal, and the work happens on the next Ensure from any station.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>
    /// 站内卡槽：保证本站有 20 格（左列 10 格手动 + 右列 10 格自动），自动配货要更多时加长（最多 40 格）。
    /// 卡槽内容改动后排队的「星际配对重建 / 本星重配」在下一次 Ensure 时统一执行。
    /// </summary>
    internal static class StationSlots
    {
        private static bool _rebuild;                                            // 星际配对重建已排队
        private static readonly HashSet<int> _local = new HashSet<int>();        // 待重配的星球 id
        private static readonly List<int> _tmpIds = new List<int>(4);

        /// <summary>已有一次星际配对重建在排队。</summary>
        public static bool RebuildPending { get { return _rebuild; } }

        /// <summary>每站每帧最先调用：格数补到 20，并执行排队的重配请求。</summary>
        public static void Ensure(StationComponent sc)
        {
            // 老站 / 按原版格数建出来的站：补齐到 20 格，原有库存不动。
            if (sc != null && sc.storage != null) EnsureCapacity(sc, C.ManualSlots + C.AutoSlotsDefault);
            // The queues are drained even when sc is null, because they do not depend on this
            // station.
            if (_rebuild) RunRebuild();
            if (_local.Count > 0) RunLocal();
        }

        /// <summary>把 sc.storage 加长到 need 格（每格原样保留）；换了新数组返回 true。</summary>
        public static bool EnsureCapacity(StationComponent sc, int need)
        {
            StationStore[] old = sc != null ? sc.storage : null;
            // Storage is never shrunk. For example, a 12-slot station asked for 20 keeps slots
            // 0–11, and slots 12–19 start with default values.
            if (old == null || old.Length >= need) return false;
            lock (old)
            {
                StationStore[] arr = new StationStore[need];
                Array.Copy(old, arr, old.Length);
                sc.storage = arr;
            }
            Plugin.Log.LogInfo("卡槽扩容: 站 id=" + sc.id + " " + old.Length + " → " + need + " 格（原有库存不动）");
            return true;
        }

        /// <summary>排队一次星际配对重建（已在排队就不重复）。</summary>
        public static void RequestRebuild(string why)
        {
            // While a rebuild is already queued, later requests and their reasons are dropped
            // without being logged.
            if (_rebuild) return;
            _rebuild = true;
            Plugin.Log.LogInfo("星际配对重建: 已排队 —— " + why);
        }

        /// <summary>排队本星球物流站的行星内重配，让本站新摆的货找到需求方。</summary>
        public static void RequestLocal(int planetId)
        {
            _local.Add(planetId);
        }

        private static void RunRebuild()
        {
            // The flag is cleared before the refresh, so a failing refresh is not retried every
            // frame, and a request made during it queues a new run.
            _rebuild = false;
            try
            {
                GalacticTransport gt = GameMain.data != null ? GameMain.data.galacticTransport : null;
                if (gt != null) gt.RefreshTraffic(0);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("星际配对重建失败: " + e.Message);
            }
        }

        private static void RunLocal()
        {
            _tmpIds.Clear();
            _tmpIds.AddRange(_local);
            // The set is copied and cleared first. Planet ids with no loaded factory are simply
            // dropped.
            _local.Clear();
            GameData data = GameMain.data;
            if (data == null || data.factories == null) return;
            int cnt = Mathf.Min(data.factoryCount, data.factories.Length);
            for (int i = 0; i < cnt; i++)
            {
                PlanetFactory f = data.factories[i];
                if (f == null || f.planet == null || f.transport == null || !_tmpIds.Contains(f.planet.id)) continue;
                try
                {
                    f.transport.RefreshStationTraffic();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("行星内重配失败（星球 id=" + f.planet.id + "）: " + e.Message);
                }
            }
            _tmpIds.Clear();
        }
    }
}
