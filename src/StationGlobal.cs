/*
 * Drives this mod's stations on every loaded planet from one global tick, converting the game
 * ticks elapsed since the previous call into seconds. Each pass walks every factory's station pool
 * and, for each station whose entity matches this mod's item or model id, runs the handlers in
 * TickOne in a fixed order. An exception in one station is logged and that station is skipped. An
 * exception in the pass itself is counted, and after five such failures in a row Tick stops
 * working until Reset.
 */
using System;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

namespace LogisticsHub
{
    /// <summary>
    /// 星站「全星系运行」：玩家一离开这颗行星，星内 tick 就不再驱动这颗星上的站，
    /// 星站于是不再执行自身逻辑（采矿/采气/净化/修理），要等下次飞回来才会继续。
    /// 所以这里以全局 tick 为锚点、按真实经过的游戏帧直接驱动定制处理器，跨所有已装载行星的站。
    /// </summary>
    internal static class StationGlobal
    {
        private static long _lastTick = -1L;
        private static int _errCount;
        private const int PROTO_STATION = C.ItemId;
        private const int MODEL_STATION = C.ModelId;
        // diag：本 tick 真实处理的星站数——用来判定全局 tick（Patch_GameData）是否在驱动星站（0=没跑/没站）。
        private static int _lastStations = -1;

        public static void Tick()
        {
            // The count goes back to zero only after a pass completes, so the five failures must
            // be consecutive.
            if (_errCount >= 5) return;
            GameData data = GameMain.data;
            if (data == null || data.factories == null) return;
            long now = GameMain.gameTick;
            // The first call only records the tick, so no time is simulated from an unknown
            // starting point.
            if (_lastTick < 0L) { _lastTick = now; return; }
            long elapsed = now - _lastTick;
            _lastTick = now;
            if (elapsed <= 0L) return;
            // For example, a 30-tick gap drives only 6 ticks, giving dt = 0.1 s, and the rest is
            // dropped rather than made up later.
            if (elapsed > 6L) elapsed = 6L;   // 读档/卡顿后别一次性补太久
            float dt = (float)elapsed / 60f;

            try
            {
                PlanetFactory[] factories = data.factories;
                // Taking the smaller of the count and the array length keeps fi inside the array.
                int cnt = Mathf.Min(data.factoryCount, factories.Length);
                int drove = 0;
                for (int fi = 0; fi < cnt; fi++)
                {
                    PlanetFactory f = factories[fi];
                    if (f == null || f.transport == null || f.entityPool == null || f.planet == null) continue;
                    StationComponent[] pool = f.transport.stationPool;
                    if (pool == null) continue;
                    int end = Mathf.Min(f.transport.stationCursor, pool.Length);
                    // Slot 0 is never visited, and stationCursor bounds the slots that are
                    // scanned.
                    for (int si = 1; si < end; si++)
                    {
                        StationComponent sc = pool[si];
                        if (sc == null || sc.id != si) continue;            // 空位或尚未绑到 entity 的壳子（保存过程中可能瞬时出现）
                        int eid = sc.entityId;
                        if (eid <= 0 || eid >= f.entityPool.Length) continue;
                        EntityData ed = f.entityPool[eid];
                        // A match on either the item id or the model id is enough.
                        if (ed.protoId != PROTO_STATION && ed.modelIndex != MODEL_STATION) continue;   // 只管本站
                        drove++;
                        try
                        {
                            TickOne(f, sc, ed, dt);
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogError("全星系站体 tick 异常（跳过该站）: " + ex);   // 单站异常别拖垮其它站
                        }
                    }
                }
                _errCount = 0;
                // The message is logged only when the number of stations driven changes, not on
                // every tick.
                if (drove != _lastStations) { _lastStations = drove; if (drove > 0) Plugin.Log.LogInfo("全星系站体: 正在驱动 " + drove + " 座站（玩家不在的行星也照常采矿/发电）"); }
            }
            catch (Exception ex)
            {
                _errCount++;
                if (_errCount <= 5) Plugin.Log.LogError("全星系站体驱动异常（第 " + _errCount + " 次）: " + ex);
            }
        }

        /// <summary>依次调用站体的定制处理器。ed：站 entity 数据（位置/朝向）。</summary>
        private static void TickOne(PlanetFactory f, StationComponent sc, EntityData ed, float dt)
        {
            StationSlots.Ensure(sc);
            StationDrill.Tick(f, sc, ed.pos, ed.rot, dt);
            StationMiner.Tick(f, sc, ed.pos, dt);
            StationGas.Tick(f, sc, dt);
            // The purge and repair handlers take no dt.
            StationPurge.Tick(f, sc);
            StationRepair.Tick(f, sc);
        }

        /// <summary>
        /// Restores the first-call state: the next Tick only records the tick, past errors are
        /// cleared, and the station-count message is logged again.
        /// </summary>
        public static void Reset()
        {
            _lastTick = -1L;
            _errCount = 0;
            _lastStations = -1;
        }
    }
}
