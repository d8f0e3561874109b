/*
 * Wraps PlanetTransport.RefreshStationTraffic with a Harmony prefix and postfix so that this mod's
 * stellar stations get paired as planetary stations during the rebuild. The prefix clears
 * isStellar on each such station and records it in a shared static list. Restore sets isStellar
 * back to true on every recorded station and empties the list; the postfix, the next prefix and
 * FlushPending all call it. Nothing is flipped unless OrbitalRingCompat.Present is true.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
    // ─────────────────────────────────────────────────────────────────────
    // 星环（OrbitalRing）兼容：星际物料配送站不再被排除在「行星内配对」之外
    //
    // 为什么需要：
    //   星环 1.3.14 的 OrbitalRingPatcher.RematchLocalPairs 是「前缀补丁—计数替身」：
    //     前缀里扣掉所有 isStellar 站的 localLogic，让原版行星内配对一个都配不到。
    //   这对原版、也对「塔吸铁配送站」设计是自洽的 —— 但我们「本站物料给物流塔吸」反过来：
    //   物流塔的引擎生成时查的是「bForPlayer=true 的星际物料站」表，白天本站 cargoTraffic
    //   关掉后被星环扣掉，同星球的物流塔一节也生成不了，我们的供货链因此静默断到地表。
    //   而星环自己把「星际物料站对象」当行星内站用 —— 就是它给它们建 OrbitalSatellite 名片
    //   （NeedSatellite(PL) 放过星际站）。所以反向处理在这里是一致的，只差特例判定里的 isStellar。
    //
    // 怎么做：
    //   针对行星内物流站配对重建的那次调用（存在性门，未检测到星环时本补丁直接跳过
    //   → 星际站照常被排除，行星内/星际配对永不串线），
    //   Mod 自己的星际物料站会话内临时 isStellar=false，让原版把它当行星内站配对；
    //   Postfix 无论如何把它改回 true（重建异常也不会让站点永远伪装成行星内站）。
    //
    // 安全边界：
    //   · 只动「本 Mod 站、当前 Postfix 里还在、且仍处于星际模式」的站；简配 HasLogic==false 的
    //     星际站本来就不在 isStellar 局部配对表里，翻它的标志无害。
    //   · 这段同款前缀是该配套 Mod 的豁免补丁正文；本仓只做重建瞬间的会话级翻转，不复刻原版行星内放行逻辑。
    //
    /// 星环（OrbitalRing）兼容：星际物料配送站在「行星内物流站配对」重建瞬间被临时当行星内站，
    /// 否则该配套 Mod 会把星际站排除出行星内配对表，同星球物流塔配不到本 Mod 配送站（Patch_LocalPairsIncludeOurs.cs）。
    [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.RefreshStationTraffic))]
    internal static class Patch_LocalPairsIncludeOurs
    {
        /// <summary>
        /// Holds the stations flipped by the current prefix; it should be empty whenever no refresh
        /// is running.
        /// </summary>
        private static readonly List<StationComponent> _flipped = new List<StationComponent>(4);
        /// <summary>
        /// Static, so the info message is written at most once per process.
        /// </summary>
        private static bool _logged;

        private static void Prefix(PlanetTransport __instance)
        {
            // Keeps stations from piling up in the list across calls when an earlier postfix did
            // not run.
            Restore(); // 兜底：上一次异常路径没收尾
            if (__instance == null || !OrbitalRingCompat.Present) return;
            try
            {
                PlanetFactory fac = __instance.factory;
                StationComponent[] stations = __instance.stationPool;
                if (fac == null || fac.entityPool == null || stations == null) return;
                // Slot 0 is skipped, and the bound is the smaller of stationCursor and the array
                // length, so a cursor past the array cannot index out of range.
                for (int end = Mathf.Min(__instance.stationCursor, stations.Length), id = 1; id < end; id++)
                {
                    StationComponent s = stations[id];
                    // The s.id == id check skips slots whose stored id does not match their index.
                    if (s != null && s.id == id && s.isStellar && StationPanel.IsOurs(fac, s))
                    {
                        s.isStellar = false;
                        // Each station is recorded right after its flip, so the catch block can
                        // undo even a partial pass.
                        _flipped.Add(s);
                        if (!_logged)
                        {
                            _logged = true;
                            Plugin.Log.LogInfo($"星环兼容: 本站 id={s.id} 已临时按「行星内物流站」参与配对 —— 星环的 RematchLocalPairs 补丁会把所有星际站从行星内配对表里排除，同星球的物流塔因此永远配不到本站（首次触发）");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Undoes any flips made before the exception, so no station stays non-stellar
                // through the rebuild.
                Restore();
                Plugin.Log.LogWarning($"星环兼容: 行星内配对豁免失败（不影响其它功能）: {ex.Message}");
            }
        }

        private static void Postfix() => Restore();

        /// <summary>
        /// Can be called from outside a refresh; it only logs and restores when something is still
        /// flipped.
        /// </summary>
        internal static void FlushPending()
        {
            if (_flipped.Count > 0) { Plugin.Log.LogWarning($"星环兼容: 上一轮行星内配对重建没收尾，已把 {_flipped.Count} 座本站的 isStellar 改回 true"); Restore(); }
        }

        private static void Restore()
        {
            if (_flipped.Count == 0) return;
            // Null entries are skipped, and clearing the list makes a repeat call a no-op.
            for (int i = 0; i < _flipped.Count; i++) if (_flipped[i] != null) _flipped[i].isStellar = true;
            _flipped.Clear();
        }
    }
}
