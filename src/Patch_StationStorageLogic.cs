/*
 * Extends station storage logic past six entries. UpdateNeeds is replaced for large stations,
 * AddItem falls back to slots from index 6, and StationSlotScan provides the scans the
 * supply/demand patches use. AddItem and UpdateNeeds take the same lock on the storage array.
 */
using System;
using HarmonyLib;

namespace LogisticsHub
{
    /// <summary>
    /// 仓储超过 6 格时改写需求：只看前 5 格，第 6 位在星际站翘曲器未满时填 1210。
    /// </summary>
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.UpdateNeeds))]
    internal static class Patch_UpdateNeeds
    {
        private static bool Prefix(StationComponent __instance)
        {
            try
            {
                var st = __instance.storage;
                // Returning true runs the original UpdateNeeds, returning false skips it. Stations
                // with six or fewer entries keep vanilla behaviour.
                if (st == null || st.Length <= Patch_StationWindowSize.VanillaSlots) return true;   // 原版上限内 → 走原版
                lock (st)
                {
                    // Each of the first five needs entries is the slot's item while it is below
                    // max, else 0; for example, item 1101 with count 40 and max 100 gives 1101.
                    int vo = Math.Min(5, Math.Min(10, st.Length));
                    for (int i = 0; i < vo; i++)
                        __instance.needs[i] = st[i].itemId > 0 && st[i].count < st[i].max ? st[i].itemId : 0;
                    for (int i = vo; i < 5; i++) __instance.needs[i] = 0;
                    // The sixth entry is set only on interstellar stations while warperCount is
                    // below warperMaxCount.
                    __instance.needs[5] = __instance.isStellar && __instance.warperCount < __instance.warperMaxCount ? 1210 : 0;
                }
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"UpdateNeeds 改写失败，回退原逻辑: {e.Message}");
                return true;
            }
        }
    }

    /// <summary>
    /// 在扩容格里找供需槽。
    /// </summary>
    internal static class StationSlotScan
    {
        /// <summary>
        /// Returns the full array length, or 0 for null, so scans run to the last expanded entry.
        /// </summary>
        private static int Limit(StationStore[] st)
        {
            if (st == null) return 0;
            return st.Length;
        }

        /// <summary>
        /// 从 from 起找需求槽（remote=false → localLogic，远程 → remoteLogic），余量不少于 need 才算。
        /// </summary>
        internal static int Demand(StationComponent sc, int from, int itemId, int need, bool remote)
        {
            // Returns the first index from `from` on whose item matches, whose local or remote
            // logic is Demand, and whose free space max - count is at least need. Otherwise
            // returns -1. Example: max 100, count 70, need 30 matches.
            var st = sc?.storage;
            if (st == null) return -1;
            for (int i = Limit(st), k = from; k < i; k++)
            {
                if (st[k].itemId != itemId) continue;
                var logic = remote ? st[k].remoteLogic : st[k].localLogic;
                if (logic == ELogisticStorage.Demand && st[k].max - st[k].count >= need)
                    return k;
            }
            return -1;
        }

        internal static int Supply(StationComponent sc, int from, int itemId, int least, bool remote)
        {
            // Same scan as Demand, but needs Supply logic and a stock count of at least least.
            var st = sc?.storage;
            if (st == null) return -1;
            for (int i = Limit(st), k = from; k < i; k++)
            {
                if (st[k].itemId != itemId) continue;
                var logic = remote ? st[k].remoteLogic : st[k].localLogic;
                if (logic == ELogisticStorage.Supply && st[k].count >= least)
                    return k;
            }
            return -1;
        }
    }

    /// <summary>
    /// AddItem：原版没放进去时，再试第 6 格以后的扩容格。
    /// </summary>
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.AddItem), new Type[] { typeof(int), typeof(int), typeof(int) })]
    internal static class Patch_StationAddItem
    {
        private static void Postfix(StationComponent __instance, int itemId, int count, int inc, ref int __result)
        {
            // Acts only when the original AddItem reported 0 or less. Indices 6 up to min(10,
            // length) - 1 are searched for a matching item.
            if (__result > 0 || itemId <= 0 || count <= 0) return;
            var st = __instance.storage;
            if (st == null) return;
            int vT = Math.Min(10, st.Length);
            lock (st)
            {
                for (int i = Patch_StationWindowSize.VanillaSlots; i < vT; i++)
                {
                    if (st[i].itemId != itemId) continue;
                    // Adds the full count and inc without checking max, and reports the whole
                    // count as stored.
                    st[i].count += count;
                    st[i].inc += inc;
                    __result = count;
                    return;
                }
            }
        }
    }
}
