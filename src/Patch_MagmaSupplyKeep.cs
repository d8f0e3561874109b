/*
 * Two prefixes on the same method share thread-static fields. `Capture` runs first and records the
 * station, slot, item and requested supply mode only when every condition holds. `Restore` runs
 * after other prefixes and consumes that record once. It rewrites `remoteLogic` only for the same
 * station and slot, and only if the value changed, then reports the restore to
 * `MagmaCompat.NoteRestored`.
 */
using System;
using HarmonyLib;

namespace LogisticsHub
{
    // 保住本 MOD 登记的高温流体供应槽：SetStationStorage 被调用时，先在队头记下我们要的 remoteLogic，
    // 再在队尾（其它 MOD 的 Prefix 都跑完之后）把被改掉的值写回。
    // 仅当「开启了 AllowMagmaSupply、装了星环、是供应设置、是高温流体、且该站归本 MOD」时才生效，
    // 其它路径一概保持 PlanetTransport.SetStationStorage 原行为。
    // ThreadStatic：记录只在同一线程的两个 Prefix 之间传递。
    // HarmonyPriority(800) 争取队头先记录；HarmonyPriority(0) 争取队尾最后写回。
    [HarmonyPatch(typeof(PlanetTransport), "SetStationStorage")]
    internal static class Patch_MagmaSupplyKeep
    {
        [ThreadStatic] private static ELogisticStorage _want;
        [ThreadStatic] private static int _wantStation;
        [ThreadStatic] private static int _wantSlot;
        [ThreadStatic] private static int _wantItem;
        [ThreadStatic] private static bool _captured;

        // 任何未满足的条件 → 直接 return，不做记录，与原行为一致。
        [HarmonyPrefix, HarmonyPriority(800)]
        static void Capture(PlanetTransport __instance, int stationId, int storageIdx, int itemId,
                            ELogisticStorage remoteLogic)
        {
            // Cleared on entry so a record left by an earlier call can never be restored for this
            // one.
            _captured = false;
            try
            {
                if (!Plugin.AllowMagmaSupply || !ModCompat.HasOrbitalRing) { return; }
                if (remoteLogic != ELogisticStorage.Supply) { return; }
                if (!MagmaCompat.IsBannedFluid(itemId)) { return; }     // 非高温流体一概不动
                if (!MagmaCompat.IsOurs(__instance, stationId)) { return; }
                _want = remoteLogic; _wantStation = stationId;
                _wantSlot = storageIdx; _wantItem = itemId;
                _captured = true;
            }
            catch { _captured = false; }  // 异常绝不冒出 Prefix
        }

        // 队尾：若别的 Prefix 改写了 remoteLogic，就写回记录下的值。
        [HarmonyPrefix, HarmonyPriority(0)]
        static void Restore(int stationId, int storageIdx, ref ELogisticStorage remoteLogic)
        {
            if (!_captured) { return; }
            // Cleared before any check, so each record is used at most once even when the checks
            // below return early.
            _captured = false;
            try
            {
                // A station or slot mismatch means the record belongs to another call, so nothing
                // is written.
                if (stationId != _wantStation || storageIdx != _wantSlot) { return; }
                if (remoteLogic == _want) { return; }   // 未被改写，无需补偿
                remoteLogic = _want;
                MagmaCompat.NoteRestored(stationId, storageIdx, _wantItem);
            }
            catch { /* 补偿路径异常一概吞掉，不影响原行为 */ }
        }
    }
}
