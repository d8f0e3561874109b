/*
 * Postfixes on the four station supply/demand queries. When vanilla returns a negative result,
 * they rescan from index 6 with StationSlotScan, using local or remote logic to match the query. A
 * further postfix on ProtoSet<ItemProto>.Select returns FindItem's proto when the lookup misses
 * the hub item.
 */
using HarmonyLib;
using UnityEngine;

namespace LogisticsHub
{
    /// <summary>
    /// 原版找不到供需槽时，再从第 6 格起的扩容格里找。
    /// </summary>
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.HasLocalDemand))]
    internal static class Patch_HasLocalDemand
    {
        private static void Postfix(StationComponent __instance, int itemId, int countAtLeast, ref int __result)
        {
            // A negative result means vanilla found no slot. A found index is left unchanged.
            if (__result >= 0) return;
            // Starts at index 6 so that vanilla's slots are not checked twice. countAtLeast acts
            // as the minimum free space.
            __result = StationSlotScan.Demand(__instance, from: Patch_StationWindowSize.VanillaSlots, itemId, countAtLeast, remote: false);
        }
    }

    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.HasLocalSupply))]
    internal static class Patch_HasLocalSupply
    {
        private static void Postfix(StationComponent __instance, int itemId, int countAtLeast, ref int __result)
        {
            if (__result >= 0) return;
            // For supply, countAtLeast acts as the minimum stock held in the slot.
            __result = StationSlotScan.Supply(__instance, from: Patch_StationWindowSize.VanillaSlots, itemId, countAtLeast, remote: false);
        }
    }

    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.HasRemoteDemand))]
    internal static class Patch_HasRemoteDemand
    {
        private static void Postfix(StationComponent __instance, int itemId, int countAtLeast, ref int __result)
        {
            if (__result >= 0) return;
            // Same as the local demand postfix, but matches remoteLogic.
            __result = StationSlotScan.Demand(__instance, from: Patch_StationWindowSize.VanillaSlots, itemId, countAtLeast, remote: true);
        }
    }

    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.HasRemoteSupply))]
    internal static class Patch_HasRemoteSupply
    {
        private static void Postfix(StationComponent __instance, int itemId, int countAtLeast, ref int __result)
        {
            if (__result >= 0) return;
            // Same as the local supply postfix, but matches remoteLogic.
            __result = StationSlotScan.Supply(__instance, from: Patch_StationWindowSize.VanillaSlots, itemId, countAtLeast, remote: true);
        }
    }

    /// <summary>
    /// LDB.items.Select 查不到我们的物品时用 FindItem 兜底（原版站体窗口打开时要查它）。
    /// </summary>
    [HarmonyPatch(typeof(ProtoSet<ItemProto>), nameof(ProtoSet<ItemProto>.Select))]
    internal static class Patch_ItemSelectFallback
    {
        /// <summary>
        /// Ensures the fallback warning is logged only once.
        /// </summary>
        private static bool _logged;

        private static void Postfix(int id, ref ItemProto __result)
        {
            // This postfix runs on every Select of every ItemProto set. Only a null result for id
            // C.ItemId is changed.
            if (__result != null || id != C.ItemId) return;
            try
            {
                // Exceptions from FindItem are swallowed, so Select then returns its original null
                // result.
                var p = Protos.FindItem();
                if (p != null)
                {
                    __result = p;
                    if (!_logged)
                    {
                        _logged = true;
                        Plugin.Log.LogWarning($"LDB.items.Select({id}) 查不到（dataIndices 丢条目），已用 FindItem 兜底；原版站体窗口会因此直接关窗");
                    }
                }
            }
            catch { }
        }
    }
}
